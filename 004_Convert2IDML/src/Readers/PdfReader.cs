using System.Runtime.InteropServices;
using System;
using Convert2IDML.Utilities;

namespace Convert2IDML.Readers
{
    #nullable disable
    /// <summary>
    /// Wraps the native PdfReader.dll conversion entry points and relays its progress callbacks
    /// into the main window's per-file tracking list.
    /// </summary>
    public class PdfReader
    {
        private ILogService _loggingService;
        /// <summary>
        /// Held in fields so the delegates stay reachable while native code may still call them; a
        /// delegate passed only as a local can be collected and leave the library holding a dead
        /// function pointer.
        /// </summary>
        private ProgressPercentCompleteCallback _percentCallback;
        private ProgressMessageCallback _messageCallback;

        /// <summary>waitcomplete callback type operates from external .dll
        /// it takes a external code point as a parameter
        /// and has no return  
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        /// <summary>waitcomplete callback type operates from external .dll
        /// it takes a external code point as a parameter
        /// and has no return  
        /// </summary>
        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        /// <summary>
        /// Registers both callbacks and a pointer to the tracking id string, which the library
        /// hands back as the second callback argument.
        /// </summary>
        [DllImport("PdfReader.dll", EntryPoint = "SetProgressCallbacks", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetProgressCallbacks(
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
        IntPtr theId);

        [DllImport("PdfReader.dll", EntryPoint = "ConvertPdfFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertPdfFile(IntPtr inputPathFile, IntPtr outputPath, IntPtr applicationLicenseId, IntPtr applicationNameVersion, int linkLoResImages, FenleLioSeEnums.LowResolutionPreferenceStates loResPreviews);

        /// <summary>
        /// Shares the ConvertPdfFile entry point with the overload above but swaps the order of the
        /// last two arguments; only this order is used by the managed wrapper below.
        /// </summary>
        [DllImport("PdfReader.dll", EntryPoint = "ConvertPdfFile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int ConvertPdfFile(IntPtr inputPathFile, IntPtr outputPath, IntPtr applicationLicenseId, IntPtr applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages);

        public PdfReader(ILogService loggingService)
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
                // Throws FormatException unless the id is a parseable GUID, and the indexer below
                // throws if that key was never added to the tracking dictionary.
                var key = new Guid(fileTrackingId);
                // Both callbacks assume the main window is a MainWindow; the cast fails during
                // startup or shutdown when it is not.
                var fileStatusEventDispatcher = ((MainWindow)System.Windows.Application.Current.MainWindow).FileStatusEventDispatcher;

                guidKeyDictionary = ((MainWindow)System.Windows.Application.Current.MainWindow).FileConversionTrackingDictionary;
                guidKeyDictionary[key].PercentageComplete = percentCompleteValue;

                // Broadcasts the whole dictionary, not just the changed entry, so every listener
                // redraws the full file list on each tick.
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
        /// Returns the native result code, -1000 if the call was never reached, or -999 when any
        /// managed exception occurred on the way.
        /// </summary>
        public int ConvertPdfFile(string inputDirectoryFile, string outputDirectory, string fileTrackingId, string applicationLicenseId, string applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages)
        {
            int result = -1000;
            IntPtr unmanagedInputDirectoryFile = IntPtr.Zero;
            IntPtr unmanagedOutDirectory = IntPtr.Zero;
            IntPtr unmanagedApplicationVersion = IntPtr.Zero;
            IntPtr unmanagedApplicationLicense = IntPtr.Zero;
            IntPtr unmanagedFileTrackingId = IntPtr.Zero;
            try
            {
                _loggingService.AddInformationEntry("Entered ConvertQuarkXPressFile()");

                // Throws on an empty outputDirectory, because Length - 1 is then -1; the catch
                // below turns that into -999.
                var outputDirectoryCheck = outputDirectory.Substring(outputDirectory.Length - 1, 1);

                // if we are not creating the low res images then we need to ensure we can not use them when linking the InDesign images.
                if (createLowResolutionImagesMode == FenleLioSeEnums.LowResolutionPreferenceStates.None)
                {
                    // Linking is forced off whenever creation is None, so the library is never
                    // asked to link images it did not make.
                    linkLowResolutionImages = 0;
                }
                _loggingService.AddInformationEntry($"Low Resolution Preference Setting State: {createLowResolutionImagesMode} ");
                _loggingService.AddInformationEntry($"Link to Low Resolution State: {linkLowResolutionImages} ");

                string newOutputDirectory;
                // Only one trailing backslash is stripped, e.g. "C:\out\" becomes "C:\out"; a
                // trailing forward slash is passed through unchanged.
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
                // The tracking id must stay allocated for as long as the library can still report
                // progress with it.
                unmanagedFileTrackingId = Marshal.StringToHGlobalUni(fileTrackingId);


                _percentCallback = PercentCompleteCallbacks;
                _messageCallback = StatusMessageCompleteCallbacks;
                // Callbacks must be registered before the conversion starts, or early progress
                // reports have nowhere to go.
                SetProgressCallbacks(_percentCallback, _messageCallback, unmanagedFileTrackingId);
                result = ConvertPdfFile(unmanagedInputDirectoryFile, unmanagedOutDirectory, unmanagedApplicationLicense, unmanagedApplicationVersion, createLowResolutionImagesMode, linkLowResolutionImages);
                // Keeps this reader, and so the delegates in its fields, alive until the library
                // has returned and calls them no more.
                GC.KeepAlive(this);
            }
            catch (Exception )
            {
                result = -999;
            }
            finally
            {
                // Released once the library has returned; FreeHGlobal ignores IntPtr.Zero.
                Marshal.FreeHGlobal(unmanagedInputDirectoryFile);
                Marshal.FreeHGlobal(unmanagedOutDirectory);
                Marshal.FreeHGlobal(unmanagedApplicationVersion);
                Marshal.FreeHGlobal(unmanagedApplicationLicense);
                Marshal.FreeHGlobal(unmanagedFileTrackingId);
            }

            return result;

        }
    }
}
