/*
 * Expands Windows 8.3 short path names, the kind containing a tilde, to their long form with the
 * Win32 GetLongPathNameW call. The \\?\ prefix is added before the call and removed from the
 * result. On any failure the input comes back unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Convert2IDML.Utilities
{
    public static class LongPathNames
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

        public static string ToLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('~') < 0)
            {
                return path;
            }

            var extended = ToExtended(path);
            var buffer = new StringBuilder(32768);
            var length = GetLongPathNameW(extended, buffer, (uint)buffer.Capacity);
            // A return of 0 means failure, such as a path that does not exist. A return not below
            // the capacity is the size the buffer would need, so no text was written.
            if (length == 0 || length >= buffer.Capacity)
            {
                return path;
            }

            return StripExtendedPrefix(buffer.ToString());
        }

        private static string ToExtended(string path)
        {
            if (path.StartsWith(@"\\?\", System.StringComparison.Ordinal))
            {
                return path;
            }

            // \\server\share\a~1 becomes \\?\UNC\server\share\a~1. StripExtendedPrefix reverses
            // this by dropping the 8-character \\?\UNC\ and putting \\ back.
            if (path.StartsWith(@"\\", System.StringComparison.Ordinal))
            {
                return @"\\?\UNC\" + path[2..];
            }

            return @"\\?\" + path;
        }

        private static string StripExtendedPrefix(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", System.StringComparison.OrdinalIgnoreCase))
            {
                return @"\\" + path[8..];
            }

            if (path.StartsWith(@"\\?\", System.StringComparison.Ordinal))
            {
                return path[4..];
            }

            return path;
        }
    }
}
