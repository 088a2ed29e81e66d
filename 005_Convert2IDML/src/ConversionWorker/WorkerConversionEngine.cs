/*
 * Runs one conversion job inside the worker and reports the result as a ConversionWorkerResult.
 * Run checks the job and prepares the output directory, then stages the source for native use. It
 * picks a reader from the job's document-type hint, or else from content checks on the source. It
 * then calls that reader through P/Invoke and turns the native integer status into success,
 * success with a warning, cancellation or failure. Each ConvertXxx helper registers no-op progress
 * callbacks with its DLL, marshals the string arguments into unmanaged UTF-16 buffers, and frees
 * every buffer in finally blocks once the native call returns.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Convert2IDML.ConversionWizard;
using Convert2IDML.TormelixUtilities;
using Convert2IDML.Utilities;

namespace ConversionWorker;

/// <summary>
/// Runs conversions inside the sandboxed worker by dispatching the job to the
/// matching native reader.
/// </summary>
[SuppressMessage(
    "Usage",
    "CA2101:Specify marshaling for P/Invoke string arguments",
    Justification = "MarshalAs on native calls")]
[SuppressMessage(
    "Interoperability",
    "CA1401:P/Invokes should not be visible",
    Justification = "Native declarations are nested in a private class")]
[SuppressMessage(
    "Interoperability",
    "SYSLIB1054:Use LibraryImportAttribute instead of DllImportAttribute",
    Justification = "Busy-path native entry points")]
internal sealed class WorkerConversionEngine
{
    /// <summary>
    /// The job is set once in the constructor, and every path and setting passed to the readers
    /// comes from it.
    /// </summary>
    private readonly ConversionJobSpec _job;

    public WorkerConversionEngine(ConversionJobSpec job)
        => _job = job;

    /// <summary>
    /// Any exception thrown while staging, detecting or converting is turned into a Failure result.
    /// The method only throws if code outside that try block fails, such as the directory or
    /// extension helpers.
    /// </summary>
    public ConversionWorkerResult Run()
    {
        // Only the "idml" format is accepted, in any letter case. Any other value, null included,
        // fails before the file system is touched.
        if (!string.Equals(_job.Format, "idml", StringComparison.OrdinalIgnoreCase))
        {
            return Failure($"Unsupported conversion format: {_job.Format}");
        }

        // Computed early so that later failures can still report the document type. For example,
        // "C:\in\Doc.INDD" gives "indd".
        string sourceExtension = SourceFileExtension(_job.SourcePath);
        string? destinationDirectory = Path.GetDirectoryName(_job.DestinationPath);
        // Path.GetDirectoryName returns an empty string for a bare file name such as "out.idml"
        // and null for a root. Both are rejected here, and this early failure leaves DocumentType
        // null.
        if (string.IsNullOrEmpty(destinationDirectory))
        {
            return Failure("Invalid destination path");
        }

        try
        {
            // CreateDirectory does nothing when the directory already exists, so repeated jobs
            // into the same folder pass this step.
            Directory.CreateDirectory(destinationDirectory);
        }
        catch (Exception ex)
        {
            return Failure($"Unable to create output directory: {ex.Message}", sourceExtension);
        }

        // The readers receive this trimmed directory, not the raw one. The destination check later
        // uses the full _job.DestinationPath.
        string correctedOutputDirectory = StripTrailingBackslash(destinationDirectory);

        // A null license becomes an empty string. Marshal.StringToHGlobalUni would return
        // IntPtr.Zero for null, so the readers always get a valid pointer to a terminated string.
        string applicationLicenseId = _job.LicenseId ?? string.Empty;
        string applicationNameVersion = ApplicationNameVersionForHost(_job.HostBundleIdentifier);

        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode = _job.LowResolutionPreferences;
        // The readers take an int flag, so true is sent as 1 and false as 0.
        int linkLoRes = _job.LinkToLowResolutionImages ? 1 : 0;

        TormelixIndesignUtilities indesignUtilities = new();

        // -1000 is also what ConvertHintedEngine returns for an unknown engine name. It is not a
        // success status, so a run that never reaches a reader ends as a failure.
        int nativeStatusCode = -1000;
        try
        {
            using NativeConversionSourceStaging stagedSource =
                NativeConversionSourceStaging.Create(_job.SourcePath, correctedOutputDirectory);
            // The readers are given PathForNative. The detection checks below look at the job's
            // own path first and look at the staged copy only when WasStaged is true. The using
            // declaration disposes the staging when the try block ends, including on each early
            // return inside it.
            string nativeSourcePath = stagedSource.PathForNative;

            // A non-blank type hint that maps to no engine ends the run here. Content sniffing
            // does not get a chance to override an explicit but unknown hint.
            if (!string.IsNullOrWhiteSpace(_job.SourceDocumentType) &&
                !ConversionWorkerEngineSelection.TryGetHintedEngine(_job.SourceDocumentType, out _))
            {
                return Failure($"Unsupported source document type: {_job.SourceDocumentType}", sourceExtension);
            }

            // A hint that maps to an engine takes priority over content sniffing, even if the file
            // content would match a different reader.
            if (ConversionWorkerEngineSelection.TryGetHintedEngine(_job.SourceDocumentType, out string engineHint))
            {
                nativeStatusCode = ConvertHintedEngine(
                    engineHint,
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else if (indesignUtilities.IsInDesignFileValid(_job.SourcePath) ||
                     (stagedSource.WasStaged && indesignUtilities.IsInDesignFileValid(nativeSourcePath)))
            {
                // The content checks run in a fixed order (InDesign, PDF, QuarkXPress, Publisher,
                // Affinity), and the first match wins. The ConvertMzjson path is reachable only
                // through a hint.
                nativeStatusCode = ConvertInDesign(
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else if (indesignUtilities.IsPdfFileValid(_job.SourcePath) ||
                     (stagedSource.WasStaged && indesignUtilities.IsPdfFileValid(nativeSourcePath)))
            {
                nativeStatusCode = ConvertPdf(
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else if (indesignUtilities.IsQuarkXPressFileValid(_job.SourcePath) ||
                     (stagedSource.WasStaged && indesignUtilities.IsQuarkXPressFileValid(nativeSourcePath)))
            {
                nativeStatusCode = ConvertQuark(
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else if (indesignUtilities.IsValidPublisherFile(_job.SourcePath) ||
                     (stagedSource.WasStaged && indesignUtilities.IsValidPublisherFile(nativeSourcePath)))
            {
                nativeStatusCode = ConvertMsPublisher(
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else if (indesignUtilities.IsValidAffinityFile(_job.SourcePath) ||
                     (stagedSource.WasStaged && indesignUtilities.IsValidAffinityFile(nativeSourcePath)))
            {
                nativeStatusCode = ConvertAffinity(
                    nativeSourcePath,
                    correctedOutputDirectory,
                    applicationLicenseId,
                    applicationNameVersion,
                    lowResMode,
                    linkLoRes);
            }
            else
            {
                // No check matched either the original path or the staged path.
                return Failure("Unsupported or invalid source file", sourceExtension);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, so stack details do not reach the result.
            return Failure(ex.Message, sourceExtension);
        }

        // The staged source has already been disposed at this point, so the destination check
        // works only with the job's paths.
        if (ConversionNativeWarningStatuses.IsSuccessStatus(nativeStatusCode))
        {
            // Some readers can return success after producing a differently-named
            // output. Keep the host-expected path authoritative.
            if (!ConversionDestinationNormalizer.TryEnsureDestinationExists(
                    _job.SourcePath,
                    _job.DestinationPath,
                    false,
                    out string destinationNormalizationError))
            {
                // A blank error from the normalizer is replaced with a generic message, so Error
                // is never empty on this path.
                return Failure(
                    string.IsNullOrEmpty(destinationNormalizationError)
                        ? "Converted file was not found at the resolved destination"
                        : destinationNormalizationError,
                    sourceExtension);
            }

            // Success with a warning is reported through the Warning field.
            ConversionNativeWarningStatuses.TryGetWarningMessage(
                nativeStatusCode,
                out var warningMessage);

            // The boolean from TryGetWarningMessage is ignored. Warning takes whatever value that
            // call outputs for this status.
            return new ConversionWorkerResult
            {
                Success = true,
                OutputPath = _job.DestinationPath,
                DocumentType = sourceExtension,
                Warning = warningMessage
            };
        }

        // Cancellation is tested only after the success test fails, so a status counted as success
        // is never reported as canceled.
        if (ConversionNativeCancelStatus.IsCancelStatus(nativeStatusCode))
        {
            return ConversionNativeCancelStatus.CreateCanceledResult(sourceExtension);
        }

        // Status -7 gets a descriptive message. Every other unmatched status is reported by its
        // number, for example "Conversion failed (status -12)".
        string nativeMessage = nativeStatusCode == -7
            ? "Conversion failed (status -7 / cannot create output — often an illegal character such as ':' in a file name CaldenixFrame uses for create)"
            : $"Conversion failed (status {nativeStatusCode})";

        return Failure(nativeMessage, sourceExtension);
    }

    /// <summary>
    /// Maps an engine name to its reader by exact, case-sensitive comparison. "indd" calls
    /// ConvertInDesign, and "mzjson" calls ConvertMzjson through the IndesignReader DLL.
    /// </summary>
    private static int ConvertHintedEngine(
        string engine,
        string nativeSourcePath,
        string correctedOutputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        if (string.Equals(engine, "indd", StringComparison.Ordinal))
        {
            return ConvertInDesign(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        if (string.Equals(engine, "pdf", StringComparison.Ordinal))
        {
            return ConvertPdf(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        if (string.Equals(engine, "qxp", StringComparison.Ordinal))
        {
            return ConvertQuark(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        if (string.Equals(engine, "publisher", StringComparison.Ordinal))
        {
            return ConvertMsPublisher(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        if (string.Equals(engine, "affinity", StringComparison.Ordinal))
        {
            return ConvertAffinity(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        if (string.Equals(engine, "mzjson", StringComparison.Ordinal))
        {
            return ConvertMzjson(nativeSourcePath, correctedOutputDirectory, licenseId, applicationNameVersion, lowResMode, linkLoRes);
        }

        // Any unknown name falls through to the same -1000 that Run uses as its initial status, so
        // it ends as a failure.
        return -1000;
    }

    /// <summary>
    /// Builds a failed result. DocumentType stays null when the caller passes no extension.
    /// </summary>
    private static ConversionWorkerResult Failure(string message, string? documentType = null)
        => new()
        {
            Success = false,
            Error = message,
            DocumentType = documentType
        };

    /// <summary>
    /// A null or unknown host identifier falls back to the OmniCaldenix name. The readers receive this
    /// string as applicationNameVersion.
    /// </summary>
    private static string ApplicationNameVersionForHost(string? hostBundleIdentifier)
        => hostBundleIdentifier switch
        {
            "FenleLioSE" => "FenleLio SE 2027",
            "QXPCaldenixSE" => "QXPCaldenix SE 2027",
            "PDFCaldenixSE" => "PDFCaldenix SE 2027",
            _ => "OmniCaldenix SE 2027",
        };

    /// <summary>
    /// The extension is returned lowercase and without its dot. "Doc.Qxp" gives "qxp", and a path
    /// with no extension gives an empty string.
    /// </summary>
    private static string SourceFileExtension(string sourcePath)
    {
        string? extension = Path.GetExtension(sourcePath);
        return string.IsNullOrEmpty(extension)
            ? string.Empty
            : extension.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Removes only one trailing backslash. "C:\out\" becomes "C:\out", and a root "C:\" becomes
    /// "C:".
    /// </summary>
    private static string StripTrailingBackslash(string path)
    {
        if (path.Length > 0 && path[^1] == '\\')
        {
            return path[..^1];
        }

        return path;
    }

    /// <summary>
    /// Every reader wrapper follows the same order. It allocates a fresh tracking id and registers
    /// the progress callbacks with it, then runs the conversion, and frees the id only after the
    /// native call has returned.
    /// </summary>
    private static int ConvertInDesign(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            // A new GUID string per call gives each conversion its own id in unmanaged memory. The
            // reader holds this pointer from SetProgressCallbacks until the conversion ends.
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            IndesignReaderNative.SetProgressCallbacks(
                IndesignReaderNative.NoOpPercentCallback,
                IndesignReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            return InvokeConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                IndesignReaderNative.ConvertInDesignFile);
        }
        finally
        {
            // The id is freed only after conversion has finished, because freeing it earlier could
            // leave the reader holding a dangling pointer. The IntPtr.Zero guard covers the case
            // where the allocation itself threw.
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Uses InvokeQuarkConvert instead of InvokeConvert because ConvertQuarkFile takes an extra int
    /// that NativeConvertDelegate does not have.
    /// </summary>
    private static int ConvertQuark(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            QuarkReaderNative.SetProgressCallbacks(
                QuarkReaderNative.NoOpPercentCallback,
                QuarkReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            // allLayouts is always sent as 1 from this path.
            return InvokeQuarkConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                allLayouts: 1);
        }
        finally
        {
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Same pattern as ConvertInDesign, bound to the PdfReader.dll entry points.
    /// </summary>
    private static int ConvertPdf(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            PdfReaderNative.SetProgressCallbacks(
                PdfReaderNative.NoOpPercentCallback,
                PdfReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            return InvokeConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                PdfReaderNative.ConvertPdfFile);
        }
        finally
        {
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Same pattern as ConvertInDesign, bound to the MsPublisher.dll entry points.
    /// </summary>
    private static int ConvertMsPublisher(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            MsPublisherReaderNative.SetProgressCallbacks(
                MsPublisherReaderNative.NoOpPercentCallback,
                MsPublisherReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            return InvokeConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                MsPublisherReaderNative.ConvertMsPublisherFile);
        }
        finally
        {
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Same pattern as ConvertInDesign, bound to the Affinity.dll entry points.
    /// </summary>
    private static int ConvertAffinity(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            AffinityReaderNative.SetProgressCallbacks(
                AffinityReaderNative.NoOpPercentCallback,
                AffinityReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            return InvokeConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                AffinityReaderNative.ConvertAffinityFile);
        }
        finally
        {
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Shares IndesignReader.dll with ConvertInDesign, so it registers that DLL's callbacks and
    /// calls its ConvertMzjsonFile entry point.
    /// </summary>
    private static int ConvertMzjson(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes)
    {
        IntPtr trackingIdPtr = IntPtr.Zero;
        try
        {
            trackingIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            IndesignReaderNative.SetProgressCallbacks(
                IndesignReaderNative.NoOpPercentCallback,
                IndesignReaderNative.NoOpMessageCallback,
                trackingIdPtr);

            return InvokeConvert(
                sourcePath,
                outputDirectory,
                licenseId,
                applicationNameVersion,
                lowResMode,
                linkLoRes,
                IndesignReaderNative.ConvertMzjsonFile);
        }
        finally
        {
            if (trackingIdPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(trackingIdPtr);
            }
        }
    }

    /// <summary>
    /// Converts the four strings into null-terminated UTF-16 unmanaged buffers, calls the given
    /// entry point, and returns its status unchanged.
    /// </summary>
    private static int InvokeConvert(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes,
        NativeConvertDelegate convert)
    {
        IntPtr sourcePtr = IntPtr.Zero;
        IntPtr destinationPtr = IntPtr.Zero;
        IntPtr licensePtr = IntPtr.Zero;
        IntPtr versionPtr = IntPtr.Zero;

        try
        {
            // The buffers are allocated one at a time. If a later allocation throws, the ones
            // already made are still released by the finally block.
            sourcePtr = Marshal.StringToHGlobalUni(sourcePath);
            destinationPtr = Marshal.StringToHGlobalUni(outputDirectory);
            licensePtr = Marshal.StringToHGlobalUni(licenseId);
            versionPtr = Marshal.StringToHGlobalUni(applicationNameVersion);

            return convert(sourcePtr, destinationPtr, licensePtr, versionPtr, lowResMode, linkLoRes);
        }
        finally
        {
            // Only buffers that were actually allocated are freed. Pointers still at IntPtr.Zero
            // are skipped.
            if (sourcePtr != IntPtr.Zero) Marshal.FreeHGlobal(sourcePtr);
            if (destinationPtr != IntPtr.Zero) Marshal.FreeHGlobal(destinationPtr);
            if (licensePtr != IntPtr.Zero) Marshal.FreeHGlobal(licensePtr);
            if (versionPtr != IntPtr.Zero) Marshal.FreeHGlobal(versionPtr);
        }
    }

    /// <summary>
    /// Same allocation and cleanup as InvokeConvert, but it calls
    /// QuarkReaderNative.ConvertQuarkFile directly and forwards allLayouts.
    /// </summary>
    private static int InvokeQuarkConvert(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        string applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates lowResMode,
        int linkLoRes,
        int allLayouts)
    {
        IntPtr sourcePtr = IntPtr.Zero;
        IntPtr destinationPtr = IntPtr.Zero;
        IntPtr licensePtr = IntPtr.Zero;
        IntPtr versionPtr = IntPtr.Zero;

        try
        {
            sourcePtr = Marshal.StringToHGlobalUni(sourcePath);
            destinationPtr = Marshal.StringToHGlobalUni(outputDirectory);
            licensePtr = Marshal.StringToHGlobalUni(licenseId);
            versionPtr = Marshal.StringToHGlobalUni(applicationNameVersion);

            return QuarkReaderNative.ConvertQuarkFile(
                sourcePtr,
                destinationPtr,
                licensePtr,
                versionPtr,
                lowResMode,
                linkLoRes,
                allLayouts);
        }
        finally
        {
            if (sourcePtr != IntPtr.Zero) Marshal.FreeHGlobal(sourcePtr);
            if (destinationPtr != IntPtr.Zero) Marshal.FreeHGlobal(destinationPtr);
            if (licensePtr != IntPtr.Zero) Marshal.FreeHGlobal(licensePtr);
            if (versionPtr != IntPtr.Zero) Marshal.FreeHGlobal(versionPtr);
        }
    }

    /// <summary>
    /// This shared signature matches five entry points (InDesign, Mzjson, Pdf, MsPublisher,
    /// Affinity), which lets InvokeConvert call any of them.
    /// </summary>
    private delegate int NativeConvertDelegate(
        IntPtr inputPathFile,
        IntPtr outputPath,
        IntPtr applicationLicenseId,
        IntPtr applicationNameVersion,
        FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
        int linkLowResolutionImages);

    /// <summary>
    /// Declarations for IndesignReader.dll, used by both ConvertInDesign and ConvertMzjson.
    /// </summary>
    private static class IndesignReaderNative
    {
        /// <summary>
        /// The no-op delegates are kept in static readonly fields, so they stay reachable for as
        /// long as the class is loaded. The function pointers given to the reader therefore stay
        /// alive.
        /// </summary>
        public static readonly ProgressPercentCompleteCallback NoOpPercentCallback =
            static (_, _) => { };

        public static readonly ProgressMessageCallback NoOpMessageCallback =
            static (_, _) => { };

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        /// <summary>
        /// Registers the progress callbacks and the tracking id. Each wrapper calls this before its
        /// convert entry point.
        /// </summary>
        [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
            IntPtr theId);

        /// <summary>
        /// The paths, license and version arrive as IntPtr buffers that the caller allocates and
        /// frees, so CharSet does not affect these four arguments.
        /// </summary>
        [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertInDesignFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages);

        [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertMzjsonFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages);
    }

    /// <summary>
    /// Declarations for QuarkReader.dll. Its convert entry point takes the extra allLayouts
    /// argument.
    /// </summary>
    private static class QuarkReaderNative
    {
        public static readonly ProgressPercentCompleteCallback NoOpPercentCallback =
            static (_, _) => { };

        public static readonly ProgressMessageCallback NoOpMessageCallback =
            static (_, _) => { };

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        [DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
            IntPtr theId);

        /// <summary>
        /// The trailing allLayouts int is the reason this call cannot go through
        /// NativeConvertDelegate.
        /// </summary>
        [DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertQuarkFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages,
            int allLayouts);
    }

    /// <summary>
    /// Declarations for PdfReader.dll.
    /// </summary>
    private static class PdfReaderNative
    {
        public static readonly ProgressPercentCompleteCallback NoOpPercentCallback =
            static (_, _) => { };

        public static readonly ProgressMessageCallback NoOpMessageCallback =
            static (_, _) => { };

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        [DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
            IntPtr theId);

        [DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertPdfFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages);
    }

    /// <summary>
    /// Declarations for MsPublisher.dll.
    /// </summary>
    private static class MsPublisherReaderNative
    {
        public static readonly ProgressPercentCompleteCallback NoOpPercentCallback =
            static (_, _) => { };

        public static readonly ProgressMessageCallback NoOpMessageCallback =
            static (_, _) => { };

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        [DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
            IntPtr theId);

        [DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertMsPublisherFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages);
    }

    /// <summary>
    /// Declarations for Affinity.dll.
    /// </summary>
    private static class AffinityReaderNative
    {
        public static readonly ProgressPercentCompleteCallback NoOpPercentCallback =
            static (_, _) => { };

        public static readonly ProgressMessageCallback NoOpMessageCallback =
            static (_, _) => { };

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        [DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
            IntPtr theId);

        [DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertAffinityFile(
            IntPtr inputPathFile,
            IntPtr outputPath,
            IntPtr applicationLicenseId,
            IntPtr applicationNameVersion,
            FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
            int linkLowResolutionImages);
    }

}
