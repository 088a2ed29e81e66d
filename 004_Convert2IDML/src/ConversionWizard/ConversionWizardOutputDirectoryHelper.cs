/*
 * Works out and creates the folder that receives a conversion's idml output, returning its path
 * with a trailing backslash, or the ErrorResult string. Both overloads get their paths from
 * ConversionDestinationURL; the first builds the source path from a folder and a file name and
 * uses the alongside-source location. With overwrite set, the base variation folder is deleted
 * with all its contents and recreated empty; otherwise only the parent folder of the destination
 * is created. Callers must compare the result with ErrorResult, because failures are reported by
 * that string and not by null.
 */
using System;
using System.IO;
using System.Windows;

namespace Convert2IDML.ConversionWizard
{
    public static class ConversionWizardOutputDirectoryHelper
    {
        public const string ErrorResult = "error";

        /// <summary>
        /// Prepares the output directory for a source file placed alongside the source, given its parent folder and file name.
        /// Returns <see cref="ErrorResult"/> when no directory can be prepared.
        /// </summary>
        public static string PrepareOutputDirectory(string parentDir, string fileName, bool overwrite)
        {
            if (string.IsNullOrEmpty(parentDir) || string.IsNullOrEmpty(fileName))
            {
                return ErrorResult;
            }

            // For D:\Docs\ and a.pdf this gives D:\Docs\a.pdf.
            var sourceFilePath = Path.Combine(parentDir.TrimEnd('\\'), fileName);
            var outputLocation = ConversionDestinationURL.OutputLocation.AlongsideSource;

            if (overwrite)
            {
                var baseVariationFolderPath = ConversionDestinationURL.BaseVariationFolderPath(
                    sourceFilePath, outputLocation, "idml");

                // A null path from ConversionDestinationURL means no folder can be derived, and
                // that is reported as ErrorResult.
                if (baseVariationFolderPath == null)
                {
                    return ErrorResult;
                }

                try
                {
                    if (Directory.Exists(baseVariationFolderPath))
                    {
                        // The recursive delete removes every earlier output in that folder, so an
                        // overwrite starts from an empty folder.
                        Directory.Delete(baseVariationFolderPath, true);
                    }

                    Directory.CreateDirectory(baseVariationFolderPath);
                    return EnsureTrailingSeparator(baseVariationFolderPath);
                }
                catch (Exception)
                {
                    // Any delete or create failure is shown to the user in a modal message box and
                    // then returned as ErrorResult.
                    MessageBox.Show(
                        "Overwriting/replacing an existing file cannot be performed at this time. Try and use the rename file option.",
                        "Cannot replace existing file conversion",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return ErrorResult;
                }
            }

            var destination = ConversionDestinationURL.Destination(
                sourceFilePath, outputLocation, "idml");

            if (destination == null)
            {
                return ErrorResult;
            }

            var destinationDir = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(destinationDir))
            {
                return ErrorResult;
            }

            // CreateDirectory does nothing if the folder already exists; exceptions it throws on
            // this path are not caught here and reach the caller.
            Directory.CreateDirectory(destinationDir);
            return EnsureTrailingSeparator(destinationDir);
        }

        /// <summary>
        /// Same steps as the overload above, but it takes a full source path and an output location
        /// chosen by the caller.
        /// </summary>
        public static string PrepareOutputDirectory(string sourceFilePath, ConversionDestinationURL.OutputLocation outputLocation, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFilePath))
            {
                return ErrorResult;
            }

            if (overwrite)
            {
                var baseVariationFolderPath = ConversionDestinationURL.BaseVariationFolderPath(
                    sourceFilePath, outputLocation, "idml");

                if (baseVariationFolderPath == null)
                {
                    return ErrorResult;
                }

                try
                {
                    if (Directory.Exists(baseVariationFolderPath))
                    {
                        Directory.Delete(baseVariationFolderPath, true);
                    }

                    Directory.CreateDirectory(baseVariationFolderPath);
                    return EnsureTrailingSeparator(baseVariationFolderPath);
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        "Overwriting/replacing an existing file cannot be performed at this time. Try and use the rename file option.",
                        "Cannot replace existing file conversion",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return ErrorResult;
                }
            }

            var destination = ConversionDestinationURL.Destination(
                sourceFilePath, outputLocation, "idml");

            if (destination == null)
            {
                return ErrorResult;
            }

            var destinationDir = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(destinationDir))
            {
                return ErrorResult;
            }

            Directory.CreateDirectory(destinationDir);
            return EnsureTrailingSeparator(destinationDir);
        }

        private static string EnsureTrailingSeparator(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return directoryPath;
            }

            // Only a backslash counts as a separator here: C:\out becomes C:\out\, and C:\out\ is
            // returned unchanged.
            if (!directoryPath.EndsWith("\\", StringComparison.Ordinal))
            {
                return directoryPath + "\\";
            }

            return directoryPath;
        }
    }
}
