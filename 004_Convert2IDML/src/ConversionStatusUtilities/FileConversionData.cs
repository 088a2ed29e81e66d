/*
 * Moves entries of a FileData list between conversion states, each keyed by FileTrackingId. Every
 * update method first calls FindConversionIndex, then changes Status and the matching
 * FileConversionStatusDisplayText on that entry in place. It returns the same list it was given,
 * so callers can keep their own reference or take the return value. Only the first entry with a
 * matching id changes, so a list holding the id twice leaves the second entry as it was.
 * IsCancellationInProcess reads the same list to tell whether any file is still waiting on a
 * cancellation.
 */
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionStatusUtilities;

public class FileConversionData
{
    public List<FileData> UpdateFileStatusInConversion(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        // An id that is not in the list (for example a file removed during conversion) changes
        // nothing.
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;

        // Status and display text are written together so the two never disagree for this entry;
        // the text is a literal here, not a ConversionStatusStatesDisplayText constant.
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.InConversion;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Converting";
        
        return fileData;
    }

    public List<FileData> UpdateFileStatusToCompletedSuccessfully(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;
        
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.CompletedSuccessfully;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Conversion Completed";
        
        return fileData;
    }

    public List<FileData> UpdateFileStatusToErrorStatus(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;
        
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.AbortedWithError;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Error Encountered";
        
        return fileData;
    }

    public List<FileData> UpdateFileStatusToCancelled(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;
        
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Cancelled";
        
        return fileData;
    }
    
    public List<FileData> UpdateFileStatusToCancellationRequested(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;
        
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.CancellationRequested;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Cancelling";
        
        return fileData;
    }

    /// <summary>
    /// Unlike UpdateFileStatusToCancelled, this also sets IsCancelled, which the other cancel path
    /// leaves untouched.
    /// </summary>
    public List<FileData> UpdatePendingConversionToCancelled(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = FindConversionIndex(desiredFileTrackingId, fileData);
        if (foundAtIndex < 0)
            return fileData;
        
        fileData[foundAtIndex].Status = FenleLioSeEnums.ConversionStatusStates.Cancelled;
        fileData[foundAtIndex].IsCancelled = true;
        fileData[foundAtIndex].FileConversionStatusDisplayText = "Cancelled";
        
        return fileData;
    }

    public Boolean IsCancellationInProcess(List<FileData> fileData)
    {
        var foundCancellation = false;
        // An empty list yields false; the loop stops at the first file found in
        // CancellationRequested.
        foreach (var file in fileData)
        {
            if (file.Status == FenleLioSeEnums.ConversionStatusStates.CancellationRequested)
            {
                foundCancellation = true;
                break;
            }
        }

            return foundCancellation;
    }
    /// <summary>
    /// Returns the first matching index, or -1 if none matches.
    /// </summary>
    public int FindConversionIndex(Guid desiredFileTrackingId, List<FileData> fileData)
    {
        var foundAtIndex = -1;
        // Linear scan in list order: for ids A, B, A, searching for A returns 0. A null list
        // throws at fileData.Count.
        for (var i = 0; i < fileData.Count; i++)
        {
            if (fileData[i].FileTrackingId == desiredFileTrackingId)
            {
                foundAtIndex = i;
                break;
            }
        }

        return foundAtIndex;
    }
}
