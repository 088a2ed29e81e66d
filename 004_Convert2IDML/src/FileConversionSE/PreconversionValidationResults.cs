using System.Collections.Generic;
using Convert2IDML.Utilities;

namespace Convert2IDML.FileConversionSE;

/// <summary>
/// Outcome of the checks run on a submitted file list before anything is converted.
/// </summary>
public class PreconversionValidationResults
{
    public FenleLioSeEnums.PreconversionStatusResult Status { get; set; }

    /// <summary>Why files were dropped or the batch halted; null when every file passed.</summary>
    public string Message { get; set; }

    /// <summary>The submitted files that can be converted, in submission order.</summary>
    public List<string> validatedFileList { get; set; } = new List<string>();
}
