using System.Collections.Generic;
using System.IO;
using Convert2IDML.Utilities;

namespace Convert2IDML.FileConversionSE;

/// <summary>
/// Sorts a submitted list into files that can be converted and entries that cannot (blank
/// entries, directories, missing files).
/// </summary>
public class PreconversionValidation
{
    /// <summary>
    /// Passed when every entry is an existing file, ErrorButContinue when some are dropped, and
    /// ErrorHalt when nothing convertible remains.
    /// </summary>
    public PreconversionValidationResults PreconversionValidateFileList(List<string> submittedFileList)
    {
        var results = new PreconversionValidationResults();
        var directories = new List<string>();
        var missing = new List<string>();

        foreach (var entry in submittedFileList ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;

            if (Directory.Exists(entry))
                directories.Add(entry);
            else if (File.Exists(entry))
                results.validatedFileList.Add(entry);
            else
                missing.Add(entry);
        }

        if (results.validatedFileList.Count == 0)
        {
            results.Status = FenleLioSeEnums.PreconversionStatusResult.ErrorHalt;
            results.Message = directories.Count > 0 && missing.Count == 0
                ? FenleLioSeConstants.ERROR_MESSAGE_SUBMISSION_ONLY_DIRECTORIES
                : FenleLioSeConstants.ERROR_MESSAGE_NO_VALID_FILES_IN_PRE_CONVERSION_CHECK;
            return results;
        }

        if (directories.Count == 0 && missing.Count == 0)
        {
            results.Status = FenleLioSeEnums.PreconversionStatusResult.Passed;
            return results;
        }

        results.Status = FenleLioSeEnums.PreconversionStatusResult.ErrorButContinue;
        var skipped = new List<string>();
        if (directories.Count > 0)
            skipped.Add("directories are not converted: " + string.Join(", ", directories));
        if (missing.Count > 0)
            skipped.Add("files not found: " + string.Join(", ", missing));
        results.Message = "Some submitted entries were skipped (" + string.Join("; ", skipped) + ").";
        return results;
    }
}
