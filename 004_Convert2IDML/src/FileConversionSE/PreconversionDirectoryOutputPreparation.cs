using System;
using System.IO;
using System.Windows;
using Convert2IDML.Utilities;

namespace Convert2IDML.FileConversionSE;

/// <summary>
/// Resolves and creates the folder a batch's output goes under, per the output-location setting.
/// </summary>
public class PreconversionDirectoryOutputPreparation
{
    /// <summary>Returned when the output folder cannot be used.</summary>
    public const string ErrorResult = "error";

    private readonly ILogService _loggingService;
    private readonly string _documentDirectory;

    /// <param name="documentDirectory">Folder of the batch's first document, used for the document-location setting.</param>
    public PreconversionDirectoryOutputPreparation(ILogService loggingService, string documentDirectory)
    {
        _loggingService = loggingService;
        _documentDirectory = documentDirectory;
    }

    /// <summary>
    /// The output folder, created when missing and ending in a separator; <see cref="ErrorResult"/>
    /// (after telling the user) when it cannot be created.
    /// </summary>
    public string ConfigureOutputPath()
    {
        var outputDirectory = OutputLocationSettings.ToConversionDestination(_documentDirectory).Directory;
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            _loggingService.AddErrorEntry(0, "No output folder could be resolved for the conversion", string.Empty);
            return ErrorResult;
        }

        try
        {
            Directory.CreateDirectory(outputDirectory);
        }
        catch (Exception ex)
        {
            _loggingService.AddErrorEntry(ex.HResult, "Unable to create the output folder " + outputDirectory, ex.Message);
            MessageBox.Show(
                "The output folder " + outputDirectory + " cannot be used: " + ex.Message + "  Choose another output location and try again.",
                FenleLioSeConstants.MESSAGEBOX_GENERIC_TITLE,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return ErrorResult;
        }

        _loggingService.AddInformationEntry("Conversion output folder: " + outputDirectory);
        return Path.TrimEndingDirectorySeparator(outputDirectory) + Path.DirectorySeparatorChar;
    }
}
