/*
 * Relays conversion-status messages between parts of the program through plain C# events; each
 * public method raises one event, and no state is kept between calls. Raising is synchronous, so
 * handlers run on the caller's thread in subscription order before the method returns, and an
 * exception thrown in a handler reaches the caller. With no subscribers a call does nothing.
 * Events without a payload are raised with null instead of EventArgs.Empty, so handlers must not
 * read their EventArgs.
 */
using Convert2IDML.FileConversionSE;

namespace Convert2IDML.ConversionStatusUtilities;

public class StatusDispatcher
{
    public event EventHandler<Dictionary<Guid, FileTracking>> FileStatusUpdateEvent;

    public event EventHandler FileConversionCancelAllFiles;

    public event EventHandler<Guid> FileConversionRequestFileCancellation;

    public event EventHandler<Guid> FileConversionCancelPendingFile;

    public event EventHandler FileStatusWindowIsClosing;

    public event EventHandler FilesAreProcessingEvent;

    public event EventHandler<Dictionary<Guid, FileTracking>> FilesAreFinishedProcessingEvent;

    public event EventHandler ResetFileConversionListEvent;
    
    public event EventHandler<Guid> FileStatusSetToPostConversionCompletedEvent;

    public event EventHandler<Guid> FileStatusSetToPostConversionFailedEvent;

    public event EventHandler FileConversionsStartedEvent;

    public void BroadcastFileConversionsStarted()
    {
        FileConversionsStartedEvent?.Invoke(this, null);
    }
    
    /// <summary>
    /// Handlers receive the caller's dictionary reference itself, so any change a handler makes is
    /// seen by the caller and by later handlers.
    /// </summary>
    public void BroadcastFileConversionList(Dictionary<Guid, FileTracking> fileTracking)
    {
        FileStatusUpdateEvent?.Invoke(this, fileTracking);
    }

    public void CancelAllFileConversions()
    {
        FileConversionCancelAllFiles?.Invoke(this, null);
    }

    public void RequestFileConversionCancellation(Guid fileConversionId)
    {
        FileConversionRequestFileCancellation?.Invoke(this, fileConversionId);
    }

    public void CancelFutureFileConversion(Guid fileConversionId)
    {
        FileConversionCancelPendingFile?.Invoke(this, fileConversionId);
    }

    public void BroadcastFileStatusWindowClosing()
    {
        FileStatusWindowIsClosing?.Invoke(this, null);
    }

    public void ResetFileConversioinList()
    {
        ResetFileConversionListEvent?.Invoke(this, null);
    }

    public void SetAllFilesFinishedConversion(Dictionary<Guid, FileTracking> fileTracking)
    {
        FilesAreFinishedProcessingEvent?.Invoke(this, fileTracking);
    }
    
    public void SetFileToPostConversionActionsCompleted(Guid fileConversionId)
    {
        FileStatusSetToPostConversionCompletedEvent?.Invoke(this, fileConversionId);
    }

    public void SetFileToPostConversionActionsFailed(Guid fileConversionId)
    {
        FileStatusSetToPostConversionFailedEvent?.Invoke(this, fileConversionId);
    }
}
