/*
 * Carries one conversion request: its id, input file path and output path.
 */
namespace Convert2IDML.ConversionStatusUtilities;

public class FileConversionInput
{
    public Guid FileConversionId { get; set; }
    
    public string InputFileNameWithPath { get; set; }

    public string OutputPathName { get; set; }
}
