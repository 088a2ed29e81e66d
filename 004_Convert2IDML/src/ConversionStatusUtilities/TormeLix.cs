/*
 * Runs one file conversion through a format-specific reader and packs the outcome into a
 * FileConversionResults. Each public Convert method builds its reader with the shared ILogService
 * and hands ConvertWithStaging a lambda. That lambda calls the reader with the staged source path
 * plus the output path, tracking id as a string, license id, application name, low-resolution
 * state and link flag taken from the FileTracking. ConvertWithStaging owns the timing, the
 * optional test delay, creating and disposing the staging object, and error handling, so every
 * format gets the same result shape. The class holds no per-conversion state, and each call
 * creates a fresh reader.
 */
using System.Diagnostics;
using Convert2IDML.FileConversionSE;
using Convert2IDML.Readers;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionStatusUtilities;

public class TormeLix
{
    private ILogService _loggingService;
    private readonly bool _logExceptions;

    /// <summary>
    /// logExceptions defaults to true. It gates only the exception log entry, and the result is
    /// filled the same way either way.
    /// </summary>
    public TormeLix(ILogService loggingService, bool logExceptions = true)
    {
        _loggingService = loggingService;
        _logExceptions = logExceptions;
    }
    
    public FileConversionResults ConvertInDesignFile(FileTracking fileConversionInfo)
    {
        var mzReader = new InDesignReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => mzReader.ConvertInDesignFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages));
    }

    public FileConversionResults ConvertQuarkXPressFile(FileTracking fileConversionInfo)
    {
        var mzReader = new QuarkXPressReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => mzReader.ConvertQuarkXPressFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages,
            1));
    }

    public FileConversionResults ConvertPdfFile(FileTracking fileConversionInfo)
    {
        var mzReader = new PdfReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => mzReader.ConvertPdfFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages));
    }

    public FileConversionResults ConvertMsPublisherFile(FileTracking fileConversionInfo)
    {
        var mzReader = new MsPublisherReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => mzReader.ConvertMsPublisherFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages));
    }

    public FileConversionResults ConvertAffinityFile(FileTracking fileConversionInfo)
    {
        var affinityReader = new AffinityReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => affinityReader.ConvertAffinityFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages));
    }

    public FileConversionResults ConvertMzjsonFile(FileTracking fileConversionInfo)
    {
        var mzjsonReader = new MzjsonReader(_loggingService);
        return ConvertWithStaging(fileConversionInfo, (source, tracking) => mzjsonReader.ConvertMzjsonFile(
            source,
            tracking.OutputPathName,
            tracking.FileTrackingId.ToString(),
            tracking.ApplicationLicenseId,
            tracking.ApplicationNameVersion,
            tracking.LowResolutionSettingState,
            tracking.LinkLowResolutionImages));
    }

    /// <summary>
    /// convert receives the staged path, not TargetFileNameWithPath, and its int return becomes
    /// StatusCode unchanged.
    /// </summary>
    private FileConversionResults ConvertWithStaging(
        FileTracking fileConversionInfo,
        Func<string, FileTracking, int> convert)
    {
        var fileConversionResults = new FileConversionResults();

        try
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // FileName is set before anything can fail, so even an error result names the file.
            fileConversionResults.FileName = fileConversionInfo.TargetFileNameWithPath;

            // The delay runs after the stopwatch has started, so in delay mode DurationInTicks
            // includes the 5000 ms sleep.
            if (ApplicationConfigurationPreferences.DelayMode)
            {
                Thread.Sleep(FenleLioSeConstants.SECONDS_DELAY_WHEN_CONVERTING_FILES_FOR_TESTING_IN_MILLISECONDS);
            }

            // The staging object is disposed inside both the try block and the timed span. A
            // failure while disposing is therefore caught like a conversion failure, and by then
            // StatusCode already holds the reader's code.
            using (var staging = NativeConversionSourceStaging.Create(
                       fileConversionInfo.TargetFileNameWithPath,
                       fileConversionInfo.OutputPathName))
            {
                fileConversionResults.StatusCode = convert(staging.PathForNative, fileConversionInfo);
            }

            var elapsed = stopwatch.Elapsed;
            // Ticks are 100-nanosecond units: a run of 2.5 seconds gives 25,000,000.
            fileConversionResults.DurationInTicks = elapsed.Ticks;
            // FileTrackingId and TimeConversionFinished (local time) are set only on this success
            // path. After an exception they keep Guid.Empty and DateTime.MinValue, and
            // DurationInTicks stays 0.
            fileConversionResults.FileTrackingId = fileConversionInfo.FileTrackingId;
            fileConversionResults.TimeConversionFinished = DateTime.Now;
        }
        catch (Exception ex)
        {
            // The location is the declaring type's full name, a dot, and the name of the method
            // that threw; it is passed to the log as the classMethod argument.
            var inSystemLocation = ex.TargetSite.ReflectedType.FullName + "." + ex.TargetSite.Name;
            // Built before StatusCode is overwritten, so the message reports the code reached so
            // far, which is 0 if convert itself threw.
            var errorMessage = ($"{FenleLioSeConstants.ERROR_MESSAGE_TORMELIX_GENERAL_CONVERSION_FAILED}. ConvertFile Return Code: {fileConversionResults.StatusCode}.");
            fileConversionResults.StatusCode = FenleLioSeConstants.ERROR_CODE_MARKLIB_FAILED;
            fileConversionResults.ErrorDetail = ex.Message;
            if (_logExceptions)
            {
                _loggingService.AddExceptionErrorEntry(ex.HResult, errorMessage, ex.Message, inSystemLocation);
            }
        }

        return fileConversionResults;
    }
}
