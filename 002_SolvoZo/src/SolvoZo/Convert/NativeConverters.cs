using System;
using System.Runtime.InteropServices;
using Convert2IDML.Utilities;
using SolvoZo.License;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace SolvoZo.Convert;

internal static class NativeConverters
{
    public const int PasswordProtectedStatus = -2;

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern double IsValidInDesignFile(IntPtr inputPathFile);

    [DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int IsValidPdfFile(IntPtr inputPathFile);

    [DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern double IsValidQuarkFile(IntPtr inputPathFile);

    [DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int IsValidMsPublisherFile(IntPtr inputPathFile);

    [DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int IsValidAffinityFile(IntPtr inputPathFile);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertInDesignFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertPdfFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertQuarkFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link, int allLayouts);

    [DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertMsPublisherFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertAffinityFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertMzjsonFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertInDesignFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertPdfFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertQuarkFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link, int allLayouts);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertMsPublisherFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int ConvertAffinityFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);

    public static int ConvertToIdml(string sourcePath, string outputDirectory, string licenseId, bool loResPreviews, bool relink, Action<int>? progress, bool allLayouts = true)
    {
        // The native readers take a three-state preference, but this entry point only ever passes
        // All or None; MissingImages is never chosen here.
        LowResolutionPreferenceStates lowRes = loResPreviews ? LowResolutionPreferenceStates.All : LowResolutionPreferenceStates.None;
        int linkedFlag = relink ? 1 : 0;

        // Disposed when the method returns, so the staged copy lives for the whole detection and
        // native conversion.
        using var staging = NativeConversionSourceStaging.Create(sourcePath, outputDirectory);
        string nativeSource = staging.PathForNative;

        // Decided by extension on the caller's path alone, before any reader probes the file, so
        // an .mzjson input never reaches the format checks.
        if (IsMzjsonPath(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertMzjsonFile, IndesignNative.SetProgressCallbacks);
        }

        // Each format is probed on the staged path first and then on the original path. The first
        // match wins, so the order of these checks sets precedence when more than one reader
        // accepts a file.
        if (IsValidInDesign(nativeSource) || IsValidInDesign(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertInDesignFile, IndesignNative.SetProgressCallbacks);
        }

        if (IsValidPdf(nativeSource) || IsValidPdf(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertPdfFile, PdfNative.SetProgressCallbacks);
        }

        if (IsValidQuark(nativeSource) || IsValidQuark(sourcePath))
        {
            return InvokeQuarkWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, allLayouts, progress,
                ConvertQuarkFile, QuarkNative.SetProgressCallbacks);
        }

        if (IsValidPublisher(nativeSource) || IsValidPublisher(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertMsPublisherFile, PublisherNative.SetProgressCallbacks);
        }

        if (IsValidAffinity(nativeSource) || IsValidAffinity(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertAffinityFile, AffinityNative.SetProgressCallbacks);
        }

        // No reader accepted the file under either path.
        return -1000;
    }

    public static int ConvertToMzjson(string sourcePath, string outputDirectory, string licenseId, bool loResPreviews, bool relink, Action<int>? progress, bool allLayouts = true)
    {
        LowResolutionPreferenceStates lowRes = loResPreviews ? LowResolutionPreferenceStates.All : LowResolutionPreferenceStates.None;
        int linkedFlag = relink ? 1 : 0;

        using var staging = NativeConversionSourceStaging.Create(sourcePath, outputDirectory);
        string nativeSource = staging.PathForNative;

        // An .mzjson source is already in the target format and is refused with its own code,
        // distinct from -1000 for an unrecognised file.
        if (IsMzjsonPath(sourcePath))
        {
            return -1001;
        }

        if (IsValidInDesign(nativeSource) || IsValidInDesign(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertInDesignFileToMzjson, IndesignNative.SetProgressCallbacks);
        }

        if (IsValidPdf(nativeSource) || IsValidPdf(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertPdfFileToMzjson, PdfNative.SetProgressCallbacks);
        }

        if (IsValidQuark(nativeSource) || IsValidQuark(sourcePath))
        {
            return InvokeQuarkWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, allLayouts, progress,
                ConvertQuarkFileToMzjson, QuarkNative.SetProgressCallbacks);
        }

        if (IsValidPublisher(nativeSource) || IsValidPublisher(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertMsPublisherFileToMzjson, PublisherNative.SetProgressCallbacks);
        }

        if (IsValidAffinity(nativeSource) || IsValidAffinity(sourcePath))
        {
            return InvokeWithProgress(nativeSource, outputDirectory, licenseId, lowRes, linkedFlag, progress,
                ConvertAffinityFileToMzjson, AffinityNative.SetProgressCallbacks);
        }

        return -1000;
    }

    /// <summary>
    /// Registers progress callbacks with the chosen library, marshals every string argument to
    /// unmanaged UTF-16 memory, runs the conversion and returns the native result code unchanged.
    /// Every buffer is freed in finally, even if the native call throws.
    /// </summary>
    private static int InvokeWithProgress(
        string source, string outputDirectory, string licenseId,
        LowResolutionPreferenceStates lowRes, int link, Action<int>? progress,
        NativeConvert convert, SetProgressDelegate setProgress)
    {
        IntPtr idPtr = IntPtr.Zero, inPtr = IntPtr.Zero, outPtr = IntPtr.Zero, licPtr = IntPtr.Zero, appPtr = IntPtr.Zero;
        try
        {
            // A fresh tracking id per call is handed to the library together with the callbacks.
            idPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            // The native side passes a tracking id with each update, but it is ignored here; only
            // the percentage is forwarded. A null progress action makes this a no-op.
            ProgressCb percent = (value, _) => progress?.Invoke(value);
            ProgressCb message = (_, _) => { };

            // Callbacks must be registered before the convert call, because progress is reported
            // while that call runs. The delegates are only referenced by locals, so they stay
            // reachable just for the duration of this method.
            setProgress(percent, message, idPtr);

            inPtr = Marshal.StringToHGlobalUni(source);
            // A single trailing backslash is removed before the directory is handed to the native
            // reader.
            outPtr = Marshal.StringToHGlobalUni(StripTrailingSlash(outputDirectory));
            // A null license is passed as an empty string, so the native side never receives a
            // null pointer for it.
            licPtr = Marshal.StringToHGlobalUni(licenseId ?? string.Empty);
            appPtr = Marshal.StringToHGlobalUni("OmniCaldenix SE 2027");

            return convert(inPtr, outPtr, licPtr, appPtr, lowRes, link);
        }
        finally
        {
            if (idPtr != IntPtr.Zero) Marshal.FreeHGlobal(idPtr);
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
            if (licPtr != IntPtr.Zero) Marshal.FreeHGlobal(licPtr);
            if (appPtr != IntPtr.Zero) Marshal.FreeHGlobal(appPtr);
        }
    }

    /// <summary>
    /// Same flow as InvokeWithProgress, but it passes the all-layouts flag as 1 or 0 and reshapes
    /// progress before forwarding it.
    /// </summary>
    private static int InvokeQuarkWithProgress(
        string source, string outputDirectory, string licenseId,
        LowResolutionPreferenceStates lowRes, int link, bool allLayouts, Action<int>? progress,
        NativeQuarkConvert convert, SetProgressDelegate setProgress)
    {
        IntPtr idPtr = IntPtr.Zero, inPtr = IntPtr.Zero, outPtr = IntPtr.Zero, licPtr = IntPtr.Zero, appPtr = IntPtr.Zero;
        try
        {
            idPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            // Captured by the callback, so it holds the highest percentage reported so far during
            // this one conversion.
            int lastPct = -1;
            ProgressCb percent = (value, _) =>
            {
                // Reported values are clamped to 0..100 and never allowed to go backwards: 40, 35,
                // 120 is forwarded as 40, 40, 100.
                int pct = Math.Clamp(value, 0, 100);
                if (pct < lastPct)
                    pct = lastPct;
                lastPct = pct;
                progress?.Invoke(pct);
            };
            ProgressCb message = (_, _) => { };

            setProgress(percent, message, idPtr);

            inPtr = Marshal.StringToHGlobalUni(source);
            outPtr = Marshal.StringToHGlobalUni(StripTrailingSlash(outputDirectory));
            licPtr = Marshal.StringToHGlobalUni(licenseId ?? string.Empty);
            appPtr = Marshal.StringToHGlobalUni("OmniCaldenix SE 2027");

            return convert(inPtr, outPtr, licPtr, appPtr, lowRes, link, allLayouts ? 1 : 0);
        }
        finally
        {
            if (idPtr != IntPtr.Zero) Marshal.FreeHGlobal(idPtr);
            if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            if (outPtr != IntPtr.Zero) Marshal.FreeHGlobal(outPtr);
            if (licPtr != IntPtr.Zero) Marshal.FreeHGlobal(licPtr);
            if (appPtr != IntPtr.Zero) Marshal.FreeHGlobal(appPtr);
        }
    }

    /// <summary>
    /// Only one trailing backslash is removed ("C:\\out\\\\" becomes "C:\\out\\"); forward slashes
    /// are left as they are.
    /// </summary>
    private static string StripTrailingSlash(string path)
        => path.EndsWith("\\", StringComparison.Ordinal) ? path[..^1] : path;

    private static bool IsMzjsonPath(string path)
        => path.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any exception thrown by the probe, such as a missing DLL, is treated as "not this format" so
    /// detection moves on to the next reader.
    /// </summary>
    private static bool IsValidInDesign(string path)
    {
        IntPtr ptr = Marshal.StringToHGlobalUni(path);
        // The InDesign and Quark probes return a double and accept 1 or more. The PDF probe
        // accepts only values above zero, while the Publisher and Affinity probes also accept
        // zero. These thresholds differ on purpose, so they should not be unified.
        try { return IsValidInDesignFile(ptr) >= 1; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static bool IsValidPdf(string path)
    {
        IntPtr ptr = Marshal.StringToHGlobalUni(path);
        try { return IsValidPdfFile(ptr) > 0; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static bool IsValidQuark(string path)
    {
        IntPtr ptr = Marshal.StringToHGlobalUni(path);
        try { return IsValidQuarkFile(ptr) >= 1; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static bool IsValidPublisher(string path)
    {
        IntPtr ptr = Marshal.StringToHGlobalUni(path);
        try { return IsValidMsPublisherFile(ptr) >= 0; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private static bool IsValidAffinity(string path)
    {
        IntPtr ptr = Marshal.StringToHGlobalUni(path);
        try { return IsValidAffinityFile(ptr) >= 0; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Callbacks use stdcall, whereas the exported functions themselves are cdecl.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ProgressCb(int value, string trackingId);

    private delegate int NativeConvert(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link);
    private delegate int NativeQuarkConvert(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, LowResolutionPreferenceStates loRes, int link, int allLayouts);

    /// <summary>
    /// Matches the SetProgressCallbacks export of each native library, so one invoke helper can
    /// serve every format.
    /// </summary>
    private delegate void SetProgressDelegate([MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent, [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message, IntPtr theId);

    /// <summary>
    /// Each nested class binds SetProgressCallbacks to one DLL, because the export name is the same
    /// in every library.
    /// </summary>
    private static class IndesignNative
    {
        [DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class PdfNative
    {
        [DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class QuarkNative
    {
        [DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class PublisherNative
    {
        [DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class AffinityNative
    {
        [DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }
}
