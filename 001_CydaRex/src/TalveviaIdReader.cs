/*
 * Converts a file through a native wrapper library and returns the library's result code. The
 * public ConvertInDesignFile copies its three strings into unmanaged ANSI memory and registers the
 * two static callback delegates with the tracking-id pointer. It then calls the native conversion
 * and frees all three buffers afterwards, whether or not a call threw.
 */
using System;
using System.Runtime.InteropServices;

namespace CydaRex
{
    public class TalveviaIdReader
    {
        /// <summary>
        /// The library receives two function pointers plus an opaque id pointer;
        /// ConvertInDesignFile calls this right before each conversion so the tracking id for that
        /// file is in place.
        /// </summary>
        [DllImport("TalveviaDLLWrapper.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProgressCallbacks([MarshalAs(UnmanagedType.FunctionPtr)] ProgressPercentCompleteCallback percentCompletePtr,
                                                                [MarshalAs(UnmanagedType.FunctionPtr)] ProgressMessageCallback statusMessagePtr,
                                                                IntPtr theId);

        [DllImport("TalveviaDLLWrapper.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ConvertInDesignFile(IntPtr inputPathFile, IntPtr outputPath);

        /// <summary>
        /// Callbacks are declared StdCall even though the imported functions themselves use Cdecl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ProgressPercentCompleteCallback(int percentCompleteValue, string fileTrackingId);
        public delegate void ProgressMessageCallback(string conversionStatusMessage, string fileTrackingId);

        // Held in static fields: a delegate passed only as a temporary can be collected while the
        // library still calls it during the conversion.
        private static readonly ProgressPercentCompleteCallback PercentCallback = PercentCompleteCallbacks;
        private static readonly ProgressMessageCallback MessageCallback = StatusMessageCompleteCallbacks;

        public static void PercentCompleteCallbacks(int value, string fileTrackingId)
        {
        }

        public static void StatusMessageCompleteCallbacks(string message, string fileTrackingId)
        {
        }

        public void setProgressCallbacks (int value)
        {
            Console.WriteLine("Percentage Complete = {0}", value);
        }

        /// <summary>
        /// Returns the native code unchanged, or -999 when any managed exception occurs while
        /// marshalling or calling, for example when the wrapper DLL cannot be loaded.
        /// </summary>
        public int ConvertInDesignFile(string inputDirectoryFile, string outputDirectory, string fileTrackingId)
        {
            int resultCode = -1000;
            IntPtr inputPathPtr = IntPtr.Zero, outputDirectoryPtr = IntPtr.Zero, fileTrackingIdPtr = IntPtr.Zero;

            try
            {
                // A null argument gives IntPtr.Zero here rather than throwing, so the native side
                // can receive a null pointer.
                inputPathPtr = Marshal.StringToHGlobalAnsi(inputDirectoryFile);
                outputDirectoryPtr = Marshal.StringToHGlobalAnsi(outputDirectory);
                fileTrackingIdPtr = Marshal.StringToHGlobalAnsi(fileTrackingId);
                // The tracking-id buffer stays allocated for the whole conversion, because only
                // the finally block frees it.
                SetProgressCallbacks(PercentCallback, MessageCallback, fileTrackingIdPtr);
                resultCode = ConvertInDesignFile(inputPathPtr, outputDirectoryPtr);
            }
            catch (Exception)
            {
                resultCode = -999;
            }
            finally
            {
                // Released once the conversion has returned; FreeHGlobal ignores IntPtr.Zero.
                Marshal.FreeHGlobal(inputPathPtr);
                Marshal.FreeHGlobal(outputDirectoryPtr);
                Marshal.FreeHGlobal(fileTrackingIdPtr);
            }
            return resultCode;
        }
    }
}
