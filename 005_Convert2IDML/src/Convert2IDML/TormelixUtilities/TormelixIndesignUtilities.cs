/*
 * Checks whether a file is a supported source by calling native validator exports. Each managed
 * wrapper copies the path into an unmanaged UTF-16 buffer, passes the pointer to the export and
 * frees the buffer in finally. It then turns the returned number into a bool, using a threshold
 * that differs per format. Any exception, such as a missing native library, becomes false, or 0.0
 * for FileVersion; IsValidOmniCaldenixFile combines the wrappers into one check.
 */
using System;
using System.Runtime.InteropServices;

namespace Convert2IDML.TormelixUtilities
{
	public class TormelixIndesignUtilities
	{
		[DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern int IsValidMzjsonFile (IntPtr inputPathFile);

		[DllImport("PdfReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern int IsValidPdfFile (IntPtr inputPathFile);

		[DllImport("IndesignReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern double IsValidInDesignFile (IntPtr inputPathFile);

		[DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern double IsValidQuarkFile (IntPtr inputPathFile);

		[DllImport("Affinity.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern int IsValidAffinityFile (IntPtr inputPathFile);

		[DllImport("MsPublisher.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern int IsValidMsPublisherFile (IntPtr inputPathFile);

		[DllImport("QuarkReader.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public static extern double FileVersion (IntPtr inputPathFile);

		/// <summary>
		/// A path ending in .mzjson, in any case, is judged only by the mzjson check. Otherwise the
		/// checks run in the order QuarkXPress, PDF, InDesign, Publisher, Affinity and stop at the
		/// first that accepts the file. Each wrapper catches its own errors, so one failing library
		/// does not stop the later checks.
		/// </summary>
		public bool IsValidOmniCaldenixFile (string inputPathFile)
		{
			try {
				if (IsMzjsonPath(inputPathFile)) {
					return IsMzjsonFileValid (inputPathFile);
				}

				if (IsQuarkXPressFileValid(inputPathFile)
				    || IsPdfFileValid(inputPathFile)
				    || IsInDesignFileValid(inputPathFile)
				    || IsValidPublisherFile(inputPathFile)
				    || IsValidAffinityFile(inputPathFile)) {
					return true;
				}
			} catch (Exception) {
				return false;
			}
			
			return false;
		}

		public bool IsMzjsonFileValid (string inputPathFileName)
		{
			var inputPathPtr = IntPtr.Zero;
			try {	
				// Marshal.FreeHGlobal does nothing for IntPtr.Zero, so the finally block also
				// works when allocation never happened.
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				var result = IsValidMzjsonFile (inputPathPtr);

				// Only an exact 1 counts as valid here.
				if (result == 1) {
					return true;
				}
			} catch (Exception) {
				return false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return false;
		}

		private static bool IsMzjsonPath (string path)
		{
			return !string.IsNullOrEmpty(path) && path.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsPdfFileValid (string inputPathFileName)
		{
			var result = false;
			var inputPathPtr = IntPtr.Zero;
			try {	
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				var pdfFileResult = IsValidPdfFile (inputPathPtr);

				// PDF accepts any positive result.
				if (pdfFileResult > 0) {
					result = true;
				}
			} catch (Exception) {
				result = false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return result;
		}

		public bool IsInDesignFileValid (string inputPathFileName)
		{
			var result = false;
			var inputPathPtr = IntPtr.Zero;
			try {	
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				var inDesignFileResult = IsValidInDesignFile (inputPathPtr);

				// The InDesign and Quark exports return a double; 1.0 or more counts as valid.
				if (inDesignFileResult >= 1) {
					result = true;
				}
			} catch (Exception) {
				result = false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return result;
		}

		public bool IsQuarkXPressFileValid (string inputPathFileName)
		{
			var result = false;
			var inputPathPtr = IntPtr.Zero;
			try {	
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				var quarkFileResult = IsValidQuarkFile (inputPathPtr);

				if (quarkFileResult >= 1) {
					result = true;
				}
			} catch (Exception) {
				result = false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return result;
		}

		public bool IsValidAffinityFile (string inputPathFileName)
		{
			var result = false;
			var inputPathPtr = IntPtr.Zero;
			try {	
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				// Because the argument is an IntPtr, this resolves to the extern overload rather
				// than recursing into this method.
				var affinityFileResult = IsValidAffinityFile (inputPathPtr);

				// Affinity and Publisher accept zero as well as any positive result; only negative
				// values reject.
				if (affinityFileResult >= 0) {
					result = true;
				}
			} catch (Exception) {
				result = false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return result;
		}

		public bool IsValidPublisherFile (string inputPathFileName)
		{
			var result = false;
			var inputPathPtr = IntPtr.Zero;
			try {	
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				var msFileResult = IsValidMsPublisherFile (inputPathPtr);

				if (msFileResult >= 0) {
					result = true;
				}
			} catch (Exception) {
				result = false;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}
			
			return result;
		}

		public double FileVersion (string inputPathFileName)
		{
			double result;
			var inputPathPtr = IntPtr.Zero;
			try {			
				inputPathPtr = Marshal.StringToHGlobalUni(inputPathFileName);
				// Calls the native FileVersion through the same IntPtr overload resolution. A
				// failure returns 0.0, which cannot be told apart from a native result of 0.0.
				result = FileVersion (inputPathPtr);
			} catch (Exception) {
				result = 0.0;
			} finally {
				Marshal.FreeHGlobal (inputPathPtr);
			}

			return result;
		}
		
	}
}
