/*
 * Converts one .mzjson file through the native IndesignReader.dll engine and relays the engine's
 * progress to the main window. ConvertMzjsonFile settles the low-resolution flags, trims the
 * output directory, copies the strings into unmanaged UTF-16 memory and registers both progress
 * callbacks. It then blocks on the native conversion and frees the memory in a finally block. The
 * callbacks update the FileTracking entry for the tracking Guid in the main window's shared
 * dictionary on the UI thread, then rebroadcast the dictionary.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Convert2IDML.FileConversionSE;
using Convert2IDML.Utilities;

namespace Convert2IDML.Readers
{
    public class MzjsonReader
    {
        ILogService _loggingService;
        // Held in fields so the delegates stay reachable while the engine may still call them; a
        // delegate passed only as a temporary can be collected during the conversion.
        ProgressPercentCompleteCallback _percentCallback;
        ProgressMessageCallback _messageCallback;

        public MzjsonReader(ILogService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// Binds to the same SetProgressCallbacks export of IndesignReader.dll that InDesignReader
        /// declares. The tracking id pointer it receives is freed when ConvertMzjsonFile returns.
        /// </summary>
        [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks([MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
                                                       [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
                                                       IntPtr theId);

        // Declares the `.mzjson` conversion entry within the IndesignReader.dll.
        [DllImport("IndesignReader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConvertMzjsonFile(IntPtr inputPathFile,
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
            // Invoke runs the update synchronously on the UI thread, which owns the main window
            // and its dictionary, so the engine thread waits until the broadcast is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Dictionary<Guid, FileTracking> fileConversionTrackingList = ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary;
                // The tracking id must be valid Guid text, otherwise Guid.Parse throws
                // FormatException.
                Guid pathID = Guid.Parse(fileTrackingId);

                ConversionStatusUtilities.StatusDispatcher fileStatusEventDispatcher = ((MainWindow)Application.Current.MainWindow).FileStatusEventDispatcher;

                // An id that is not already a key makes the indexer throw KeyNotFoundException
                // instead of adding an entry; the existing entry is changed in place.
                fileConversionTrackingList[pathID].PercentageComplete = percentCompleteValue;

                // The whole dictionary is broadcast, so listeners see every file's current state.
                fileStatusEventDispatcher.BroadcastFileConversionList(fileConversionTrackingList);
            });
        }

        // Defines the callback method.
        public void StatusMessageCompleteCallbacks(string fileStatusMessage, string fileTrackingId)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Dictionary<Guid, FileTracking> fileConversionTrackingList = ((MainWindow)Application.Current.MainWindow).FileConversionTrackingDictionary;
                Guid pathID = Guid.Parse(fileTrackingId);

                ConversionStatusUtilities.StatusDispatcher fileStatusEventDispatcher = ((MainWindow)Application.Current.MainWindow).FileStatusEventDispatcher;

                // Only the status text changes; the percentage set by the other callback is kept.
                fileConversionTrackingList[pathID].FileConversionStatusText = fileStatusMessage;

                fileStatusEventDispatcher.BroadcastFileConversionList(fileConversionTrackingList);
            });
        }

        /// <summary>
        /// Calls the shared native engine for one `.mzjson` file.
        /// </summary>
        public int ConvertMzjsonFile(string inputDirectoryFile, string outputDirectory, string fileTrackingId, string applicationLicenseId,
            string applicationNameVersion, FenleLioSeEnums.LowResolutionPreferenceStates createLowResolutionImagesMode, int linkLowResolutionImages)
        {
            // Overwritten by either the native result or -999, so -1000 is seen only if the engine
            // returns it.
            int returnedStatusCode = -1000;
            // Zero start values let the finally block free all five pointers even after a partial
            // allocation.
            IntPtr inputDirectoryPointer = IntPtr.Zero;
            IntPtr outputDirectoryPointer = IntPtr.Zero;
            IntPtr applicationNameVersionPointer = IntPtr.Zero;
            IntPtr applicationLicenseIdPointer = IntPtr.Zero;
            IntPtr fileTrackingIdPointer = IntPtr.Zero;

            try
            {
                _loggingService.AddInformationEntry("Entered ConvertMzjsonFile()");
                // With no low-resolution images there is nothing to link, so the link flag is
                // forced to 0.
                if (createLowResolutionImagesMode == FenleLioSeEnums.LowResolutionPreferenceStates.None)
                {
                    linkLowResolutionImages = 0;
                }

                string normalizedOutputDirectory = outputDirectory;
                // The length test lets an empty output directory pass through unchanged instead of
                // throwing; a null one still throws NullReferenceException and yields -999.
                // C:\Out\ becomes C:\Out, and only one trailing backslash is removed.
                if (outputDirectory.Length > 0 && outputDirectory.Substring(outputDirectory.Length - 1, 1) == "\\")
                {
                    normalizedOutputDirectory = outputDirectory.Substring(0, outputDirectory.Length - 1);
                }

                inputDirectoryPointer = Marshal.StringToHGlobalUni(inputDirectoryFile);
                // The copies are null-terminated UTF-16 to match the engine's Unicode parameters
                // and must survive until the native call returns.
                outputDirectoryPointer = Marshal.StringToHGlobalUni(normalizedOutputDirectory);
                applicationNameVersionPointer = Marshal.StringToHGlobalUni(applicationNameVersion);
                applicationLicenseIdPointer = Marshal.StringToHGlobalUni(applicationLicenseId);
                fileTrackingIdPointer = Marshal.StringToHGlobalUni(fileTrackingId);

                _percentCallback = PercentCompleteCallbacks;
                _messageCallback = StatusMessageCompleteCallbacks;
                SetProgressCallbacks(_percentCallback, _messageCallback, fileTrackingIdPointer);

                // IntPtr arguments select the static native overload. The call blocks until the
                // engine finishes, and its code is returned unchanged.
                returnedStatusCode = ConvertMzjsonFile(inputDirectoryPointer,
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
                // Any managed exception becomes -999 and is not logged, including a missing DLL or
                // entry point.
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
