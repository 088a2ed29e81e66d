/*
 * Measures on-disk sizes in whole kilobytes and formats them for the file grid. SizeKB handles a
 * single file or sums a folder's regular files through DirectoryRegularFileByteSum, and
 * OutputPackageSizeKB chooses which folder or file to measure for a conversion result. Both
 * measurers turn blank paths, missing paths and I/O failures into null instead of throwing.
 */
using System.Globalization;
using System.IO;

namespace Convert2IDML.ConversionWizard
{
    public static class ConversionWizardFileSize
    {
        public static long KilobytesFromBytes(long bytes)
        {
            // Integer division truncates, so 1023 bytes gives 0 KB and 2047 bytes gives 1 KB.
            return bytes / 1024;
        }

        public static string DisplayString(long? sizeKB)
        {
            if (!sizeKB.HasValue)
                return string.Empty;
            // Digits are grouped under the invariant culture whatever the user's locale, so
            // 1234567 becomes "1,234,567 KB"; null gives an empty cell.
            return sizeKB.Value.ToString("#,##0", CultureInfo.InvariantCulture) + " KB";
        }

        public static long? SizeKB(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                // Folders are checked first and measured recursively; a path that is neither a
                // folder nor a file gives null.
                if (Directory.Exists(path))
                    return KilobytesFromBytes(DirectoryRegularFileByteSum(path));
                if (File.Exists(path))
                    return KilobytesFromBytes(new FileInfo(path).Length);
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// OUTPUT package size for grid display: after conversion, stored ExistingDestinations is often a folder
        /// (IDML package root), which is measured recursively; for a file path its parent folder is measured.
        /// </summary>
        public static long? OutputPackageSizeKB(string existingDestination)
        {
            if (string.IsNullOrWhiteSpace(existingDestination))
                return null;
            try
            {
                if (Directory.Exists(existingDestination))
                    return SizeKB(existingDestination);
                if (File.Exists(existingDestination))
                {
                    // For C:\out\a.idml this measures the whole C:\out folder around the file; a
                    // path with no parent part measures the file alone.
                    var parent = Path.GetDirectoryName(existingDestination);
                    return string.IsNullOrEmpty(parent) ? SizeKB(existingDestination) : SizeKB(parent);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static long DirectoryRegularFileByteSum(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                return 0L;
            var sum = 0L;
            // An explicit stack walks subfolders in a loop instead of by recursion, and the order
            // of visits does not change the sum.
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push(directoryPath);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                System.Collections.Generic.IEnumerable<string> entries;
                try
                {
                    entries = Directory.EnumerateFileSystemEntries(current);
                }
                catch
                {
                    // A folder that cannot be listed is skipped, and the other folders are still
                    // summed.
                    continue;
                }

                foreach (var entry in entries)
                {
                    try
                    {
                        var attr = File.GetAttributes(entry);
                        // Reparse points such as symbolic links and junctions are neither followed
                        // nor counted, so link cycles cannot make the walk repeat.
                        if ((attr & FileAttributes.ReparsePoint) != 0)
                            continue;
                        if ((attr & FileAttributes.Directory) != 0)
                        {
                            stack.Push(entry);
                            continue;
                        }

                        sum += new FileInfo(entry).Length;
                    }
                    catch
                    {
                        // Skip inaccessible entries
                    }
                }
            }

            return sum;
        }
    }
}
