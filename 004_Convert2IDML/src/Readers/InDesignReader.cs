/*
 * Converts one InDesign file through the native IndesignReader.dll engine and reports its progress
 * in the main window. ConvertInDesignFile trims the output directory and settles the
 * low-resolution flags. It copies the strings into unmanaged UTF-16 buffers, registers both
 * progress callbacks, and then blocks on the native conversion, freeing the buffers afterwards.
 * Each callback switches to the UI thread, updates the FileTracking entry for the tracking Guid in
 * the main window's shared dictionary, and rebroadcasts the full dictionary.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Convert2IDML.FileConversionSE;
using Convert2IDML.Utilities;

namespace Convert2IDML.Readers
{
    public class InDesignReader
    {
        ILogService _loggingService;
        // Held in fields so the delegates stay reachable while the engine may still call them; a
        // delegate passed only as a temporary can be collected during the conversion.
        ProgressPercentCompleteCallback _percentCallback;
        ProgressMessageCallback _messageCallback;

        public InDesignReader(ILogService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// Registers both delegates with the engine along with a pointer to the tracking id. That
        /// pointer is released when ConvertInDesignFile returns, so it serves a single conversion.
        /// </summary>
        [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks([MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr, 
                                                       [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr, 
                                                       IntPtr theId);

        // Declares the native method within the IndesignReader.dll with the character set and calling convention.
        [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConvertInDesignFile(IntPtr inputPathFile, 
                                                     IntPtr outputPath, 
                                                     IntPtr applicationLicenseId,
                                                     IntPtr applicationNameVersion,
                                                     FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode,
                                                     int linkLowResolutionImages);

        // Determines the callback method signature.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);

        // Determines the callback method signature.
        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        // Defines the callback method.
        public void PercentCompleteCallbacks(int percentCompleteValue, string fileTrackingId)
        {
            // Invoke is synchronous, so the engine thread waits while the UI thread, which owns
            // the main window and its dictionary, applies and broadcasts the update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Guid pathID = new Guid();
                Dictionary<Guid, FileTracking> fileConversionTrackingList = new Dictionary<Guid, FileTracking>();
                // Guid.Parse throws FormatException unless the tracking id is valid Guid text.
                pathID = Guid.Parse(fileTrackingId);

                ConversionStatusUtilities.StatusDispatcher fileStatusEventDispatcher = ((MainWindow)Application.Current.MainWindow).FileStatusEventDispatcher;
                fileConversionTrackingList = ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary;

                // An id that is not yet a key makes the indexer throw KeyNotFoundException;
                // nothing is added. The existing entry is modified in place.
                fileConversionTrackingList[pathID].PercentageComplete = percentCompleteValue;

                // The entire dictionary goes out on each update, not only the changed entry.
                fileStatusEventDispatcher.BroadcastFileConversionList(fileConversionTrackingList);
            });
        }

        // Defines the callback method.
        public void StatusMessageCompleteCallbacks(string fileStatusMessage, string fileTrackingId)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Guid pathID = new Guid();
                Dictionary<Guid, FileTracking> fileConversionTrackingList = new Dictionary<Guid, FileTracking>();
                pathID = Guid.Parse(fileTrackingId);

                ConversionStatusUtilities.StatusDispatcher fileStatusEventDispatcher = ((MainWindow)Application.Current.MainWindow).FileStatusEventDispatcher;
                fileConversionTrackingList = ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary;

                // Looks up the entry the same way as the percent callback, but changes only the
                // status text; the percentage stays as it was.
                fileConversionTrackingList[pathID].FileConversionStatusText = fileStatusMessage;

                fileStatusEventDispatcher.BroadcastFileConversionList(fileConversionTrackingList);
            });
        }

        public int ConvertInDesignFile(string inputDirectoryFile, string outputDirectory, string fileTrackingId, string applicationLicenseId, 
            string applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages)
        {
            // Either the native result or -999 overwrites this value, so -1000 comes back only if
            // the engine returns it.
            int returnedStatusCode = -1000;
            // Starting at IntPtr.Zero lets the finally block free every pointer safely even if an
            // exception interrupts the allocations.
            IntPtr inputDirectoryPointer = IntPtr.Zero;
            IntPtr outputDirectoryPointer = IntPtr.Zero;
            IntPtr applicationNameVersionPointer = IntPtr.Zero;
            IntPtr applicationLicenseIdPointer = IntPtr.Zero;
            IntPtr fileTrackingIdPointer = IntPtr.Zero;

            try
            {
                _loggingService.AddInformationEntry("Entered ConvertInDesignFile()");
                // Reads the final character of the output directory. Empty input makes Substring
                // throw ArgumentOutOfRangeException and null gives NullReferenceException, so both
                // yield -999 with nothing allocated.
                string outputDirectoryCheck = outputDirectory.Substring(outputDirectory.Length - 1, 1);

                // Linking to low-resolution images is turned off when none are to be created,
                // whatever the caller passed.
                if(createLowResolutionImagesMode == FenleLioSeEnums.LowResolutionPreferenceStates.None)
                {
                    linkLowResolutionImages = 0;
                }

                _loggingService.AddInformationEntry($"Low Resolution Preference Setting State: {createLowResolutionImagesMode} ");
                _loggingService.AddInformationEntry($"Link to Low Resolution State: {linkLowResolutionImages} ");

                string outputDirectoryCorrected;

                // Removes a single trailing backslash: C:\Out\ becomes C:\Out, while C:\Out\\
                // becomes C:\Out\.
                if (outputDirectoryCheck == @"\")
                {
                    outputDirectoryCorrected = outputDirectory.Substring(0, outputDirectory.Length - 1);
                }
                else
                {
                    outputDirectoryCorrected = outputDirectory;
                }

                // Conversions ///////////////////////////////////
                inputDirectoryPointer = Marshal.StringToHGlobalUni(inputDirectoryFile);
                // The engine's parameters are Unicode, so each string becomes a null-terminated
                // UTF-16 copy that must live until the native call returns.
                outputDirectoryPointer = Marshal.StringToHGlobalUni(outputDirectoryCorrected);
                applicationNameVersionPointer = Marshal.StringToHGlobalUni(applicationNameVersion);
                applicationLicenseIdPointer = Marshal.StringToHGlobalUni(applicationLicenseId);
                fileTrackingIdPointer = Marshal.StringToHGlobalUni(fileTrackingId);

                _percentCallback = PercentCompleteCallbacks;
                _messageCallback = StatusMessageCompleteCallbacks;
                SetProgressCallbacks(_percentCallback, _messageCallback, fileTrackingIdPointer);

                // With IntPtr arguments this resolves to the static native overload. The call
                // blocks until the engine is done, and its code is passed through as is.
                returnedStatusCode = ConvertInDesignFile(inputDirectoryPointer, 
                                                  outputDirectoryPointer, 
                                                  applicationLicenseIdPointer, 
                                                  applicationNameVersionPointer,
                                                  createLowResolutionImagesMode,
                                                  linkLowResolutionImages);
                // Keeps this reader, and so the delegates in its fields, alive until the engine
                // has returned and calls them no more.
                GC.KeepAlive(this);
            }
            catch (Exception)
            {
                // Every managed exception maps to -999 and goes unlogged, including a missing DLL
                // or entry point and the Substring failures above.
                returnedStatusCode = -999;
            }
            finally
            {
                // Released once the engine has returned; FreeHGlobal ignores IntPtr.Zero.
                Marshal.FreeHGlobal(inputDirectoryPointer);
                Marshal.FreeHGlobal(outputDirectoryPointer);
                Marshal.FreeHGlobal(applicationNameVersionPointer);
                Marshal.FreeHGlobal(applicationLicenseIdPointer);
                Marshal.FreeHGlobal(fileTrackingIdPointer);
            }
            return returnedStatusCode;
        }
    }
}
