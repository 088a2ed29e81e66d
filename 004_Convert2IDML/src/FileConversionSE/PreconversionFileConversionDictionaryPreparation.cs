/*
 * Turns a list of validated source paths into a dictionary of tracking rows, one per file, each
 * keyed by a new Guid. It reads the output-location settings once, decides whether output goes
 * beside each source or under the batch path, and then prepares each file's folder through
 * ConversionWizardOutputDirectoryHelper. A folder that cannot be prepared still yields a row,
 * marked OutputDirectoryInvalid and with no output path. That happens whether the helper returns
 * its error string or throws. So every validated file appears in the result, and only valid rows
 * are later converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Utilities;

namespace Convert2IDML.FileConversionSE;

/// <summary>
/// Builds one tracking row per validated file, each with its own output folder prepared under the
/// batch output path.
/// </summary>
public class PreconversionFileConversionDictionaryPreparation
{
    private readonly ILogService _loggingService;

    public PreconversionFileConversionDictionaryPreparation(ILogService loggingService)
    {
        _loggingService = loggingService;
    }

    /// <summary>
    /// Rows start Unsubmitted. With the document-location setting each file's output goes beside
    /// it, otherwise under <paramref name="outputPath"/>; overwrite reuses (and empties) the first
    /// output folder of a source, rename takes the next free one. A file whose folder cannot be
    /// prepared is tracked as OutputDirectoryInvalid and not converted.
    /// </summary>
    public Dictionary<Guid, FileTracking> PrepareFileConversionDictionary(List<string> validatedFileList, string outputPath)
    {
        // Settings are read once per batch, and that one object is attached to every row, so all
        // files of a batch share the same preferences.
        var settings = OutputLocationSettings.GetSettings();
        var overwrite = OverwriteConversionOptions.FromPreferences(settings).Overwrite;
        // Only DocumentLocation puts output beside each source. Every other destination value,
        // including the default TalveViaDocumentLocation, places it under outputPath.
        var outputLocation = settings.DirectoryDestination == FenleLioSeEnums.DirectoryOutputType.DocumentLocation
            ? ConversionDestinationURL.OutputLocation.AlongsideSource
            : ConversionDestinationURL.OutputLocation.InDirectory(outputPath);

        var fileConversionDictionary = new Dictionary<Guid, FileTracking>();
        foreach (var file in validatedFileList)
        {
            var fileOutputFolder = PrepareFileOutputFolder(file, outputLocation, overwrite);
            // The helper reports failure with its ErrorResult string rather than null, so validity
            // is a comparison against that constant.
            var folderIsValid = fileOutputFolder != ConversionWizardOutputDirectoryHelper.ErrorResult;
            // One local timestamp serves both TimeSubmitted and the first activity entry, so the
            // two always match exactly.
            var submitted = DateTime.Now;
            // OpenWithApplicationType is stored as a number and cast back here; a number with no
            // matching enum member still casts without error.
            var tracking = new FileTracking
            {
                FileTrackingId = Guid.NewGuid(),
                ApplicationPreferences = settings,
                Status = folderIsValid
                    ? FenleLioSeEnums.ConversionStatusStates.Unsubmitted
                    : FenleLioSeEnums.ConversionStatusStates.OutputDirectoryInvalid,
                ConversionStatusStatesDisplayText = folderIsValid
                    ? ConversionStatusStatesDisplayText.Unsubmitted
                    : ConversionStatusStatesDisplayText.OutputDirectoryInvalid,
                TargetFileName = Path.GetFileName(file),
                TargetFileNameWithPath = file,
                TargetFilePathOnly = Path.GetDirectoryName(file),
                OutputPathName = folderIsValid ? fileOutputFolder : null,
                TimeSubmitted = submitted,
                PostConversionApplicationTypeToOpen =
                    (FenleLioSeEnums.PostConversionApplicationTypeToOpen)settings.OpenWithApplicationType,
                TrackingActivity = new List<FileTrackingActivity>
                {
                    new FileTrackingActivity
                    {
                        ActivityId = Guid.NewGuid(),
                        ActivityDateTime = submitted,
                        ActivityDescription = FenleLioSeConstants.FILE_ACTIVITY_MESSAGE_NEW_FILE_ADDED
                    }
                }
            };

            // Keys are fresh Guids, so Add cannot hit a duplicate; a path listed twice gets two
            // rows and two folder preparations.
            fileConversionDictionary.Add(tracking.FileTrackingId, tracking);
            _loggingService.AddInformationEntry(folderIsValid
                ? $"{FenleLioSeConstants.FILE_ACTIVITY_MESSAGE_NEW_FILE_ADDED}: {file} -> {fileOutputFolder}"
                : $"No output folder could be prepared for {file}; it will not be converted");
        }

        return fileConversionDictionary;
    }

    /// <summary>
    /// Logs any exception from the helper and turns it into the helper's own ErrorResult, so one
    /// bad file never stops the loop over the rest.
    /// </summary>
    private string PrepareFileOutputFolder(string file, ConversionDestinationURL.OutputLocation outputLocation, bool overwrite)
    {
        try
        {
            return ConversionWizardOutputDirectoryHelper.PrepareOutputDirectory(file, outputLocation, overwrite);
        }
        catch (Exception ex)
        {
            _loggingService.AddErrorEntry(ex.HResult, "Unable to create the output folder for " + file, ex.Message);
            return ConversionWizardOutputDirectoryHelper.ErrorResult;
        }
    }
}
