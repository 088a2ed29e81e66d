/*
 * Native interop that detects a source file's type and converts it to IDML or mzjson. Both public
 * methods stage the source, pick a reader in a fixed order, and return that reader's status code,
 * or -1000 when no reader accepts the file. The order is an .mzjson extension first, then
 * InDesign, PDF, Quark, Publisher and Affinity, and each probe tries the staged path before the
 * original. InvokeWithProgress copies the strings to unmanaged memory, registers the shared static
 * callbacks with the chosen library, runs the conversion and frees the memory afterwards. Progress
 * reaches the caller through the static _currentProgress field.
 */
using System.Runtime.InteropServices;
using Convert2IDML.Utilities;

namespace SolvoZo.Convert;

internal static class NativeConverters
{
    /// <summary>
    /// Same value as FenleLioSeEnums.ConversionStatusStates.PDFLocked.
    /// </summary>
    public const int PasswordProtectedStatus = -2;

    /// <summary>
    /// The InDesign and Quark probes return double, while the others return int. Each wrapper below
    /// applies its own acceptance threshold.
    /// </summary>
    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern double IsValidInDesignFile(IntPtr inputPathFile);

    [DllImport("PdfReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IsValidPdfFile(IntPtr inputPathFile);

    [DllImport("QuarkReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern double IsValidQuarkFile(IntPtr inputPathFile);

    [DllImport("MsPublisher.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IsValidMsPublisherFile(IntPtr inputPathFile);

    [DllImport("Affinity.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IsValidAffinityFile(IntPtr inputPathFile);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertInDesignFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("PdfReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertPdfFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("QuarkReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertQuarkFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link, int allLayouts);

    [DllImport("MsPublisher.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertMsPublisherFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("Affinity.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertAffinityFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    /// <summary>
    /// The mzjson-to-IDML entry and every *ToMzjson entry are imported from IndesignReader.dll,
    /// whatever the source format.
    /// </summary>
    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertMzjsonFile(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertInDesignFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertPdfFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertQuarkFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link, int allLayouts);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertMsPublisherFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ConvertAffinityFileToMzjson(IntPtr input, IntPtr output, IntPtr license, IntPtr appName, FenleLioSeEnums.LowResolutionPreferenceStates loRes, int link);

    /// <summary>
    /// Returns the native status code; -1000 means no reader accepted the source. allLayouts
    /// reaches only the Quark reader, as its seventh argument (1 or 0).
    /// </summary>
    public static int ConvertToIdml(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        bool loResPreviews,
        bool relink,
        Action<int>? progress,
        bool allLayouts = true)
    {
        // The flag maps to All or None only; MissingImages is not selectable here.
        var lowRes = loResPreviews
            ? FenleLioSeEnums.LowResolutionPreferenceStates.All
            : FenleLioSeEnums.LowResolutionPreferenceStates.None;
        var link = relink ? 1 : 0;

        // Disposed when the method returns, which is after the native conversion has finished with
        // the staged path.
        using var staging = NativeConversionSourceStaging.Create(sourcePath, outputDirectory);
        var input = staging.PathForNative;

        // An .mzjson source is recognized by its extension alone, before any reader is probed.
        if (IsMzjsonPath(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertMzjsonFile, IndesignNative.SetProgressCallbacks);
        // The first reader that accepts the file wins. A file that more than one probe accepts
        // goes to the earlier reader in this chain.
        if (IsValidInDesign(input) || IsValidInDesign(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertInDesignFile, IndesignNative.SetProgressCallbacks);
        if (IsValidPdf(input) || IsValidPdf(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertPdfFile, PdfNative.SetProgressCallbacks);
        // The lambda fixes the seventh Quark argument so the call fits the six-argument
        // NativeConvert shape.
        if (IsValidQuark(input) || IsValidQuark(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, (i, o, l, a, r, k) => ConvertQuarkFile(i, o, l, a, r, k, allLayouts ? 1 : 0), QuarkNative.SetProgressCallbacks);
        if (IsValidPublisher(input) || IsValidPublisher(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertMsPublisherFile, PublisherNative.SetProgressCallbacks);
        if (IsValidAffinity(input) || IsValidAffinity(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertAffinityFile, AffinityNative.SetProgressCallbacks);

        // Reached only when all five probes reject both paths.
        return -1000;
    }

    /// <summary>
    /// Mirrors ConvertToIdml but calls the *ToMzjson entries. An .mzjson source is copied instead
    /// of converted.
    /// </summary>
    public static int ConvertToMzjson(
        string sourcePath,
        string outputDirectory,
        string licenseId,
        bool loResPreviews,
        bool relink,
        Action<int>? progress,
        bool allLayouts = true)
    {
        var lowRes = loResPreviews
            ? FenleLioSeEnums.LowResolutionPreferenceStates.All
            : FenleLioSeEnums.LowResolutionPreferenceStates.None;
        var link = relink ? 1 : 0;

        using var staging = NativeConversionSourceStaging.Create(sourcePath, outputDirectory);
        var input = staging.PathForNative;

        // An .mzjson source is already in the target form, so no native call is made: the source
        // is copied where the outputs go and the CompletedWithMessages status is returned.
        if (IsMzjsonPath(sourcePath))
        {
            // For example, a source of C:\in\a.MZJSON with an output of C:\out gives
            // C:\out\a.mzjson.
            var copyPath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(sourcePath) + ".mzjson");
            // The copy is skipped when the target resolves to the source file itself, comparing
            // full paths while ignoring case.
            if (!string.Equals(Path.GetFullPath(copyPath), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
                File.Copy(sourcePath, copyPath, overwrite: true);
            // The staging object was created above but is not used on this path.
            return (int)FenleLioSeEnums.ConversionStatusStates.CompletedWithMessages;
        }

        if (IsValidInDesign(input) || IsValidInDesign(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertInDesignFileToMzjson, IndesignNative.SetProgressCallbacks);
        if (IsValidPdf(input) || IsValidPdf(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertPdfFileToMzjson, PdfNative.SetProgressCallbacks);
        if (IsValidQuark(input) || IsValidQuark(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, (i, o, l, a, r, k) => ConvertQuarkFileToMzjson(i, o, l, a, r, k, allLayouts ? 1 : 0), QuarkNative.SetProgressCallbacks);
        if (IsValidPublisher(input) || IsValidPublisher(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertMsPublisherFileToMzjson, PublisherNative.SetProgressCallbacks);
        if (IsValidAffinity(input) || IsValidAffinity(sourcePath))
            return InvokeWithProgress(input, outputDirectory, licenseId, lowRes, link, progress, ConvertAffinityFileToMzjson, AffinityNative.SetProgressCallbacks);

        return -1000;
    }

    // Held in static fields: a library keeps the callbacks it was given and calls them again in a
    // later conversion (IndesignReader also writes the other readers' mzjson), so a delegate passed
    // only as a temporary can be collected while native code still calls it. The percent callback
    // reports to the progress of the conversion under way; ConvertService runs one at a time.
    private static readonly ProgressCb PercentCallback = (value, _) => _currentProgress?.Invoke(value);
    /// <summary>
    /// Messages from the native side are discarded; only percent values are forwarded.
    /// </summary>
    private static readonly ProgressCb MessageCallback = (_, _) => { };
    /// <summary>
    /// Replaced at the start of each InvokeWithProgress. The percent callback reads it at the
    /// moment the native code reports.
    /// </summary>
    private static Action<int>? _currentProgress;

    /// <summary>
    /// Runs one native conversion with progress routed to the caller. The returned status is passed
    /// through unchanged.
    /// </summary>
    private static int InvokeWithProgress(
        string source,
        string outputDirectory,
        string licenseId,
        FenleLioSeEnums.LowResolutionPreferenceStates lowRes,
        int link,
        Action<int>? progress,
        NativeConvert convert,
        SetProgressDelegate setProgress)
    {
        // Every pointer starts as zero, so the finally block frees only what was allocated, even
        // if an allocation throws partway.
        var theIdPtr = IntPtr.Zero;
        var sourcePtr = IntPtr.Zero;
        var outputPtr = IntPtr.Zero;
        var licensePtr = IntPtr.Zero;
        var appNamePtr = IntPtr.Zero;

        try
        {
            // A new GUID string is created as the id for each call. The shown callbacks ignore the
            // tracking id they receive.
            theIdPtr = Marshal.StringToHGlobalUni(Guid.NewGuid().ToString());
            // Set before the callbacks are registered, so any report during this conversion
            // reaches this call's progress action.
            _currentProgress = progress;
            setProgress(PercentCallback, MessageCallback, theIdPtr);

            sourcePtr = Marshal.StringToHGlobalUni(source);
            // Removes a single trailing backslash, for example C:\out\ becomes C:\out. A forward
            // slash is left as it is.
            outputPtr = Marshal.StringToHGlobalUni(StripTrailingSlash(outputDirectory));
            // A null license is sent as an empty string instead of a null pointer.
            licensePtr = Marshal.StringToHGlobalUni(licenseId ?? string.Empty);
            appNamePtr = Marshal.StringToHGlobalUni("OmniCaldenix SE 2027");

            // The unmanaged strings stay allocated until the native call returns, because the
            // finally block runs only after it.
            return convert(sourcePtr, outputPtr, licensePtr, appNamePtr, lowRes, link);
        }
        finally
        {
            if (theIdPtr != IntPtr.Zero) Marshal.FreeHGlobal(theIdPtr);
            if (sourcePtr != IntPtr.Zero) Marshal.FreeHGlobal(sourcePtr);
            if (outputPtr != IntPtr.Zero) Marshal.FreeHGlobal(outputPtr);
            if (licensePtr != IntPtr.Zero) Marshal.FreeHGlobal(licensePtr);
            if (appNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(appNamePtr);
        }
    }

    /// <summary>
    /// Strips only one character. For example, C:\out\\ becomes C:\out\.
    /// </summary>
    private static string StripTrailingSlash(string path) =>
        path.Length > 0 && path[^1] == '\\' ? path[..^1] : path;

    /// <summary>
    /// Compares ordinally and ignores case, so a name ending in .MZJSON also matches.
    /// </summary>
    private static bool IsMzjsonPath(string path) =>
        path.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any exception, such as a missing library or entry point, counts as "not accepted", so
    /// detection moves on to the next reader.
    /// </summary>
    private static bool IsValidInDesign(string path)
    {
        var ptr = Marshal.StringToHGlobalUni(path);
        try
        {
            var result = IsValidInDesignFile(ptr);
            // A returned 1.0 or more counts as accepted; 0.5 does not.
            return result >= 1;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static bool IsValidPdf(string path)
    {
        var ptr = Marshal.StringToHGlobalUni(path);
        try
        {
            var result = IsValidPdfFile(ptr);
            // Only a strictly positive result counts, so 0 rejects the file here.
            return result > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static bool IsValidQuark(string path)
    {
        var ptr = Marshal.StringToHGlobalUni(path);
        try
        {
            var result = IsValidQuarkFile(ptr);
            return result >= 1;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static bool IsValidPublisher(string path)
    {
        var ptr = Marshal.StringToHGlobalUni(path);
        try
        {
            var result = IsValidMsPublisherFile(ptr);
            // Here 0 counts as accepted, unlike the PDF probe.
            return result >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private static bool IsValidAffinity(string path)
    {
        var ptr = Marshal.StringToHGlobalUni(path);
        try
        {
            var result = IsValidAffinityFile(ptr);
            // As with Publisher, 0 counts as accepted.
            return result >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// The common six-argument shape of the native converters. The Quark entries are adapted to it
    /// through lambdas.
    /// </summary>
    private delegate int NativeConvert(
        IntPtr input,
        IntPtr output,
        IntPtr license,
        IntPtr appName,
        FenleLioSeEnums.LowResolutionPreferenceStates loRes,
        int link);

    /// <summary>
    /// This is the convention the native side uses when calling back, which differs from the Cdecl
    /// used for the imports.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ProgressCb(int value, string? trackingId);

    /// <summary>
    /// Matches each nested SetProgressCallbacks import, so any of them can be passed as a method
    /// group.
    /// </summary>
    private delegate void SetProgressDelegate(
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
        IntPtr theId);

    /// <summary>
    /// Each nested class imports the same export name, SetProgressCallbacks, from a different
    /// library, so the five imports can coexist.
    /// </summary>
    private static class IndesignNative
    {
        [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class PdfNative
    {
        [DllImport("PdfReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class QuarkNative
    {
        [DllImport("QuarkReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class PublisherNative
    {
        [DllImport("MsPublisher.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }

    private static class AffinityNative
    {
        [DllImport("Affinity.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb percent,
            [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCb message,
            IntPtr theId);
    }
}
