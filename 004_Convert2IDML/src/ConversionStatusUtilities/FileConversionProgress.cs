/*
 * Mutable display record of one file's conversion progress, keyed by FileTrackingId; it has no
 * logic, so keeping its flags and percent consistent is up to whoever sets them.
 */
namespace Convert2IDML.ConversionStatusUtilities;

public  class FileConversionProgress
{
    public Guid FileTrackingId { get; set; }
    
    public string FileName { get; set; }
    
    public string DisplayFileName { get; set; }
    
    public bool IsProcessing { get; set; }
    
    public int PercentComplete { get; set; }
    
    public bool Completed { get; set; }
    
    public int ResultCode { get; set; }
    
    public string StatusText { get; set; }

    public bool HideOpenButton { get; set; }
}
