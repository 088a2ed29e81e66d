using System;
using System.Runtime.InteropServices;

namespace Convert2IDML.TormelixUtilities
{
    /// <summary>
    /// Thin wrappers over native reader DLLs; each one passes the path as a UTF-16 HGlobal string
    /// and turns the native result into a bool or a number.
    /// </summary>
    public class TormelixIndesignUtilities
    {
        /// <summary>
        /// Validates the .mzjson input file.
        /// </summary>        
        [System.Runtime.InteropServices.DllImport("IndesignReader.dll", EntryPoint = "IsValidMzjsonFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int IsValidMzjsonFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("PdfReader.dll", EntryPoint = "IsValidPdfFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int IsValidPdfFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("IndesignReader.dll", EntryPoint = "IsValidInDesignFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern double IsValidInDesignFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("QuarkReader.dll", EntryPoint = "IsValidQuarkFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern double IsValidQuarkFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("Affinity.dll", EntryPoint = "IsValidAffinityFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int IsValidAffinityFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("MsPublisher.dll", EntryPoint = "IsValidMsPublisherFile", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int IsValidMsPublisherFile(IntPtr inputPathFile);

        [System.Runtime.InteropServices.DllImport("QuarkReader.dll", EntryPoint = "FileVersion", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern double FileVersion(IntPtr inputPathFile);

        /// <summary>
        /// Return true if input Indesign, Quark, Publisher or Pdf files is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path Indesign, Quark, Publisher or Pdf file.</param>
        /// <returns></returns>
        public bool IsValidOmniCaldenixFile(string inputPathFile)
        {
            // Files ending in .mzjson go only to the mzjson reader; other files try each reader in
            // turn and stop at the first that accepts.
            try
            {
                if (IsMzjsonPath(inputPathFile))
                    return IsMzjsonFileValid(inputPathFile);
                return IsQuarkXPressFileValid(inputPathFile)
                    || IsPdfFileValid(inputPathFile)
                    || IsInDesignFileValid(inputPathFile)
                    || IsValidPublisherFile(inputPathFile)
                    || IsValidAffinityFile(inputPathFile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Return true if input .mzjson file is valid. If not, return false.
        /// </summary>        
        /// <param name="inputPathFileName">The input path .mzjson file.</param>
        /// <returns></returns>
        public bool IsMzjsonFileValid(string inputPathFileName)
        {
            // Starts at IntPtr.Zero so the finally block can free it even when allocation fails;
            // FreeHGlobal does nothing for IntPtr.Zero.
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // Only a native result of exactly 1 counts as valid here.
                return IsValidMzjsonFile(input) == 1;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }
        }

        /// <summary>Returns true when the path has the .mzjson extension.</summary>
        private static bool IsMzjsonPath(string? path)
        {
            return !string.IsNullOrEmpty(path)
                && path.EndsWith(".mzjson", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Return true if input Pdf file is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path Indesign, Quark, or Pdf file.</param>
        /// <returns></returns>
        public bool IsPdfFileValid(string inputPathFileName)
        {
            bool validate = false;
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // The PDF reader accepts any positive result.
                if (IsValidPdfFile(input) > 0)
                    validate = true;
            }
            catch (Exception)
            {
                validate = false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }

            return validate;
        }

        /// <summary>
        /// Return true if input Indesign file is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path Indesign, Quark, or Pdf file.</param>
        /// <returns></returns>
        public bool IsInDesignFileValid(string inputPathFileName)
        {
            bool validate = false;
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // The InDesign and Quark readers return a double, and anything at or above 1
                // counts as valid.
                if (IsValidInDesignFile(input) >= 1)
                    validate = true;
            }
            catch (Exception)
            {
                validate = false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }

            return validate;
        }


        /// <summary>
        /// Return true if input QuarkXPress file is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path Indesign, Quark, or Pdf file.</param>
        /// <returns></returns>
        public bool IsQuarkXPressFileValid(string inputPathFileName)
        {
            bool validate = false;
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                if (IsValidQuarkFile(input) >= 1)
                    validate = true;
            }
            catch (Exception)
            {
                validate = false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }

            return validate;
        }

        /// <summary>
        /// Return true if input Affinity file is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path Affinity, Indesign, Quark, or Pdf file.</param>
        /// <returns></returns>
        public bool IsValidAffinityFile(string inputPathFileName)
        {
            bool validate = false;
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // The Affinity check accepts zero and above, unlike the other readers.
                if (IsValidAffinityFile(input) >= 0)
                    validate = true;
            }
            catch (Exception)
            {
                validate = false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }

            return validate;
        }

        /// <summary>
        /// Return true if input MsPublisher file is valid. If not, return false.
        /// </summary>
        /// <param name="inputPathFile">The input path MsPublisher, Affinity, Indesign, Quark, or Pdf file.</param>
        /// <returns></returns>
        public bool IsValidPublisherFile(string inputPathFileName)
        {
            bool validate = false;
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // The Publisher check also accepts zero and above.
                if (IsValidMsPublisherFile(input) >= 0)
                    validate = true;
            }
            catch (Exception)
            {
                validate = false;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }

            return validate;
        }

        /// <summary>
        /// Return QuarkXPress Version number.
        /// </summary>
        /// <param name="inputPathFile">The input path QuarkXpress file.</param>
        /// <returns></returns>
        public double FileVersion(string inputPathFileName)
        {
            IntPtr input = IntPtr.Zero;
            try
            {
                input = Marshal.StringToHGlobalUni(inputPathFileName);
                // Calls the native FileVersion export from QuarkReader.dll; this method returns 0
                // when the native call throws.
                return FileVersion(input);
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }
        }
    }
}
