/*
 * Outcome that TormeLix fills for each conversion; StatusCode is the reader's return code, or
 * -1000 after an exception.
 */
namespace Convert2IDML.ConversionStatusUtilities;

public  class FileConversionResults
{
    public int StatusCode { get; set; }
    
    public long DurationInTicks { get; set; }
    
    public string FileName { get; set; }
    
    public Guid FileTrackingId { get; set; }

    public DateTime TimeConversionFinished { get; set; }
    
    public string ErrorDetail { get; set; }
}
