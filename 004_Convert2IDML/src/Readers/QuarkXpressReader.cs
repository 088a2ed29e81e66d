using System;
using System.Runtime.InteropServices;
using Convert2IDML.Utilities;

namespace Convert2IDML.Readers
{
    /// <summary>
    /// Wraps QuarkReader.dll; it mirrors PdfReader but passes an extra all-layouts flag.
    /// </summary>
    public class QuarkXPressReader
    {
        private ILogService _loggingService;
        /// <summary>
        /// Stored as fields so the garbage collector cannot reclaim the delegates while the library
        /// holds their function pointers.
        /// </summary>
        private ProgressPercentCompleteCallback _percentCallback;
        private ProgressMessageCallback _messageCallback;

        /// <summary>waitcomplete callback type operates from external .dll
        /// it takes a external code point as a parameter
        /// and has no return  
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        /// <summary>waitcomplete callback type operates from external .dll
        /// it takes a external code point as a parameter
        /// and has no return  
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        [DllImport("QuarkReader.dll", EntryPoint = "SetProgressCallbacks", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
        IntPtr theId);

        /// <summary>
        /// Declared for the library's ConvertInDesignFile export; the conversion method below calls
        /// ConvertQuarkFile only.
        /// </summary>
        [DllImport("QuarkReader.dll", EntryPoint = "ConvertInDesignFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertInDesignFile(IntPtr inputPathFile, IntPtr outputPath, IntPtr applicationLicenseId, IntPtr applicationNameVersion, int linkLoResImages, FenleLioSeEnums.LowResolutionPreferenceStates loResPreviews);

        [DllImport("QuarkReader.dll", EntryPoint = "ConvertQuarkFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertQuarkFile(IntPtr inputPathFile, IntPtr outputPath, IntPtr applicationLicenseId, IntPtr applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages, int allLayouts);


        public QuarkXPressReader(ILogService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>Callback that allows external api code to call back into this consuming assembly Progress Bar class with values</summary>
        public void PercentCompleteCallbacks(int percentCompleteValue, string fileTrackingId)
        {
            // with this custom application message pumper
            // we can have the cs code get notified on progress
            // updates from a different thread thus enabling
            // a format user experience on progress update.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var guidKeyDictionary = new System.Collections.Generic.Dictionary<Guid, FileConversionSE.FileTracking>();
                // The id arrives as the string registered in SetProgressCallbacks; it must parse
                // as a GUID and already be a key in the tracking dictionary, or this throws on the
                // UI thread.
                var key = new Guid(fileTrackingId);
                var fileStatusEventDispatcher = ((MainWindow)System.Windows.Application.Current.MainWindow).FileStatusEventDispatcher;

                guidKeyDictionary = ((MainWindow)System.Windows.Application.Current.MainWindow).FileConversionTrackingDictionary;
                guidKeyDictionary[key].PercentageComplete = percentCompleteValue;

                fileStatusEventDispatcher.BroadcastFileConversionList(guidKeyDictionary);
            });
        }

        /// <summary>Callback that allows external api code to call back into this consuming assembly a string with the Status Messages</summary>
        public void StatusMessageCompleteCallbacks(string fileStatusMessage, string fileTrackingId)
        {
            // with this custom application message pumper
            // we can have the cs code get notified on progress
            // updates from a different thread thus enabling
            // a format user experience on progress update.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var guidKeyDictionary = new System.Collections.Generic.Dictionary<Guid, FileConversionSE.FileTracking>();
                var key = new Guid(fileTrackingId);
                var fileStatusEventDispatcher = ((MainWindow)System.Windows.Application.Current.MainWindow).FileStatusEventDispatcher;

                guidKeyDictionary = ((MainWindow)System.Windows.Application.Current.MainWindow).FileConversionTrackingDictionary;
                guidKeyDictionary[key].FileConversionStatusText = fileStatusMessage;

                fileStatusEventDispatcher.BroadcastFileConversionList(guidKeyDictionary);
            });
        }
        /// <summary>
        /// allLayouts defaults to 1 and is handed straight to the library; the result is the native
        /// code, -1000 if never reached, or -999 on any managed exception.
        /// </summary>
        public int ConvertQuarkXPressFile(string inputDirectoryFile, string outputDirectory, string fileTrackingId, string applicationLicenseId, string applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages, int allLayouts = 1)
        {
            int result = -1000;
            string newOutputDirectory;
            // Pointers start at zero so the finally block can tell which allocations happened
            // before an exception.
            IntPtr unmanagedInputDirectoryFile = IntPtr.Zero;
            IntPtr unmanagedOutDirectory = IntPtr.Zero;
            IntPtr unmanagedApplicationVersion = IntPtr.Zero;
            IntPtr unmanagedApplicationLicense = IntPtr.Zero;
            IntPtr unmanagedFileTrackingId = IntPtr.Zero;

            try
            {
                _loggingService.AddInformationEntry("Entered ConvertQuarkXPressFile()");

                // An empty outputDirectory throws here, before any allocation, and yields -999.
                var outputDirectoryCheck = outputDirectory.Substring(outputDirectory.Length - 1, 1);

                // if we are not creating the low res images then we need to ensure we can not use them when linking the InDesign images.
                if (createLowResolutionImagesMode == FenleLioSeEnums.LowResolutionPreferenceStates.None)
                {
                    // Without generated low-resolution images there is nothing to link, so linking
                    // is cleared to 0.
                    linkLowResolutionImages = 0;
                }
                _loggingService.AddInformationEntry($"Low Resolution Preference Setting State: {createLowResolutionImagesMode} ");
                _loggingService.AddInformationEntry($"Link to Low Resolution State: {linkLowResolutionImages} ");

                // One trailing backslash is removed before the path goes to the library, e.g.
                // "D:\jobs\" becomes "D:\jobs".
                if (outputDirectoryCheck == "\\")
                {
                    newOutputDirectory = outputDirectory.Substring(0, outputDirectory.Length - 1);
                }
                else
                {
                    newOutputDirectory = outputDirectory;
                }

                unmanagedInputDirectoryFile = Marshal.StringToHGlobalUni(inputDirectoryFile);
                unmanagedOutDirectory = Marshal.StringToHGlobalUni(newOutputDirectory);
                unmanagedApplicationVersion = Marshal.StringToHGlobalUni(applicationNameVersion);
                unmanagedApplicationLicense = Marshal.StringToHGlobalUni(applicationLicenseId);
                unmanagedFileTrackingId = Marshal.StringToHGlobalUni(fileTrackingId);

                _percentCallback = PercentCompleteCallbacks;
                _messageCallback = StatusMessageCompleteCallbacks;
                // Registration must come before ConvertQuarkFile so that progress from the very
                // start of the run is delivered.
                SetProgressCallbacks(_percentCallback, _messageCallback, unmanagedFileTrackingId);

                result = ConvertQuarkFile(unmanagedInputDirectoryFile, unmanagedOutDirectory, unmanagedApplicationLicense, unmanagedApplicationVersion, createLowResolutionImagesMode, linkLowResolutionImages, allLayouts);
                // Keeps this reader, and so the delegates in its fields, alive until the library
                // has returned and calls them no more.
                GC.KeepAlive(this);
            }
            catch (System.Exception)
            {
                result = -999;
            }
            finally
            {
                try
                {
                    // Each buffer is released only if it was allocated, which covers a failure
                    // part way through the allocations above.
                    if (unmanagedInputDirectoryFile != IntPtr.Zero) Marshal.FreeHGlobal(unmanagedInputDirectoryFile);
                    if (unmanagedOutDirectory != IntPtr.Zero) Marshal.FreeHGlobal(unmanagedOutDirectory);
                    if (unmanagedApplicationVersion != IntPtr.Zero) Marshal.FreeHGlobal(unmanagedApplicationVersion);
                    if (unmanagedApplicationLicense != IntPtr.Zero) Marshal.FreeHGlobal(unmanagedApplicationLicense);
                    // The tracking id buffer is released here, after the conversion has returned.
                    if (unmanagedFileTrackingId != IntPtr.Zero) Marshal.FreeHGlobal(unmanagedFileTrackingId);
                }
                catch { /*nice to have, not critical*/ }
            }

            return result;

        }
    }
}
