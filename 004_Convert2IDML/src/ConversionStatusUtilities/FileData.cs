/*
 * Mutable per-file entry in the list that FileConversionData updates by FileTrackingId, holding
 * status, display text, timing and styling strings side by side. Status defaults to 0, which
 * matches no ConversionStatusStates member until it is set.
 */
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionStatusUtilities;

public  class FileData
{
    public Guid FileTrackingId { get; set; }
    
    public FenleLioSeEnums.ConversionStatusStates Status { get; set; }
    
    public string FileConversionStatusDisplayText { get; set; }
    
    public string FileName { get; set; }
    
    public String FileNameWithPath { get; set; }
    
    public string FilePathOnly { get; set; }

    public string Error { get; set; }
    
    public string ColorSet { get; set; }

    public bool IsCancelled { get; set; }
    
    public DateTime TimeSubmitted { get; set; }
    
    public DateTime TimeConverionStarted { get; set; }
    
    public DateTime TimeConversionStopped { get; set; }

    public string FontWeight { get; set; }
    
    public string FontColor { get; set; }
}
