/*
 * Exports Conversion Center rows to a UTF-8 CSV file. Write builds the column list from the
 * visible grid columns, always in one fixed order, then appends the two path columns, whatever is
 * visible. It writes a header row and then one row per item. Each field comes from CsvValue and is
 * escaped before the lines are joined and written in a single call. All helpers are pure switches
 * over the private column enum, so the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Writes the visible Conversion Center list to CSV. Checkbox is a first-
    /// class column because its value represents the row's selected state. The
    /// exporter appends source/destination path fields so the export remains
    /// useful even when the on-screen filename and path columns are hidden.
    /// </summary>
    public static class ConversionWizardCSVExporter
    {
        /// <summary>
        /// Mirrors the grid's own columns and adds two columns that exist only in the export.
        /// SourcePath and DestinationPath have no ConversionWizardColumn counterpart, since
        /// ToWizardColumn returns null for them, so column visibility can never remove them.
        /// </summary>
        private enum ExportColumn
        {
            Checkbox,
            FileName,
            ParentPath,
            FileType,
            LastModified,
            SourceSize,
            OutputSize,
            Status,
            ConversionTime,
            SourcePath,
            DestinationPath,
        }

        public static void Write(
            IEnumerable<ConversionWizardFileItem> items,
            HashSet<ConversionWizardColumn> visibleColumns,
            ConversionDestinationURL.OutputLocation outputLocation,
            string destinationFilePath)
        {
            // UTF-8 BOM matters for Excel: it makes multilingual paths and
            // filenames open correctly without requiring the user to manually
            // pick an encoding in the import dialog.
            var columns = OrderedExportColumns(visibleColumns);
            // These are added after the visible columns have been filtered, so every export ends
            // with these two fields, even when no grid column is visible.
            columns.Add(ExportColumn.SourcePath);
            columns.Add(ExportColumn.DestinationPath);

            // The header row goes through the same Escaped call as the data, so a title containing
            // a comma or quote still stays one field.
            List<string> lines =
            [
                string.Join(",", columns.Select(c => Escaped(ColumnTitle(c))))
            ];

            foreach (ConversionWizardFileItem item in items)
            {
                // Each row projects the same column list as the header, so fields line up with
                // their titles. With no items, the file holds only the header row.
                lines.Add(string.Join(",", columns.Select(c => Escaped(CsvValue(c, item, outputLocation)))));
            }

            // The lines are joined with a bare "\n", with no trailing newline after the last row.
            string content = string.Join("\n", lines);
            // The encoding is built to write no preamble of its own, so the BOM prepended
            // explicitly as U+FEFF is the file's only one.
            File.WriteAllText(destinationFilePath, "\uFEFF" + content, new System.Text.UTF8Encoding(false));
        }

        private static List<ExportColumn> OrderedExportColumns(HashSet<ConversionWizardColumn> visibleColumns)
        {
            // A fixed array sets the output order, so the order never depends on how the HashSet
            // happens to enumerate.
            ExportColumn[] orderedColumns =
            [
                ExportColumn.Checkbox,
                ExportColumn.FileName,
                ExportColumn.ParentPath,
                ExportColumn.FileType,
                ExportColumn.LastModified,
                ExportColumn.SourceSize,
                ExportColumn.OutputSize,
                ExportColumn.Status,
                ExportColumn.ConversionTime,
            ];

            // A column is kept only if it maps to a wizard column and that column is in the
            // visible set. Columns that map to null fail the property pattern and are dropped
            // here.
            return orderedColumns
                .Where(c => ToWizardColumn(c) is { } wizardColumn && visibleColumns.Contains(wizardColumn))
                .ToList();
        }

        /// <summary>
        /// Returns null for the export-only path columns. OrderedExportColumns uses that null to
        /// leave them out of the visibility filter.
        /// </summary>
        private static ConversionWizardColumn? ToWizardColumn(ExportColumn column) => column switch
        {
            ExportColumn.Checkbox => ConversionWizardColumn.Checkbox,
            ExportColumn.FileName => ConversionWizardColumn.FileName,
            ExportColumn.ParentPath => ConversionWizardColumn.ParentPath,
            ExportColumn.FileType => ConversionWizardColumn.FileType,
            ExportColumn.LastModified => ConversionWizardColumn.LastModified,
            ExportColumn.SourceSize => ConversionWizardColumn.SourceSize,
            ExportColumn.OutputSize => ConversionWizardColumn.OutputSize,
            ExportColumn.Status => ConversionWizardColumn.Status,
            ExportColumn.ConversionTime => ConversionWizardColumn.ConversionTime,
            _ => null,
        };

        /// <summary>
        /// Grid columns reuse the on-screen titles, so the headers match what the user sees. The
        /// two path columns use fixed English titles, and any other value falls back to the enum
        /// name.
        /// </summary>
        private static string ColumnTitle(ExportColumn column) => column switch
        {
            ExportColumn.Checkbox => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.Checkbox),
            ExportColumn.FileName => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.FileName),
            ExportColumn.ParentPath => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.ParentPath),
            ExportColumn.FileType => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.FileType),
            ExportColumn.LastModified => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.LastModified),
            ExportColumn.SourceSize => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.SourceSize),
            ExportColumn.OutputSize => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.OutputSize),
            ExportColumn.Status => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.Status),
            ExportColumn.ConversionTime => ConversionWizardColumnPreferences.Title(ConversionWizardColumn.ConversionTime),
            ExportColumn.SourcePath => "Source Path",
            ExportColumn.DestinationPath => "Destination Path",
            _ => column.ToString(),
        };

        /// <summary>
        /// The selected state is written as "Yes" or "No". LastModified uses the round-trip "o"
        /// format with the invariant culture, so the text does not depend on the user's locale.
        /// Display values that may be null become empty fields.
        /// </summary>
        private static string CsvValue(ExportColumn column, ConversionWizardFileItem item, ConversionDestinationURL.OutputLocation outputLocation) => column switch
        {
            ExportColumn.Checkbox => item.IsSelected ? "Yes" : "No",
            ExportColumn.FileName => item.FileName,
            ExportColumn.ParentPath => item.ParentPath,
            ExportColumn.FileType => item.DocumentTypeTitle,
            ExportColumn.LastModified => item.LastModified.ToString("o", CultureInfo.InvariantCulture),
            ExportColumn.SourceSize => item.SourceSizeDisplay ?? string.Empty,
            ExportColumn.OutputSize => item.OutputSizeDisplay ?? string.Empty,
            ExportColumn.Status => item.StatusTitle,
            ExportColumn.ConversionTime => item.ConversionTimeDisplay ?? string.Empty,
            ExportColumn.SourcePath => item.SourcePath,
            ExportColumn.DestinationPath => item.Status == ConversionWizardFileItem.StatusKind.Converted
                ? ConversionDestinationURL.ExistingDestination(item.SourcePath, outputLocation, "idml") ?? string.Empty
                : ConversionDestinationURL.Destination(item.SourcePath, outputLocation, "idml") ?? string.Empty,
            _ => string.Empty,
        };

        private static string Escaped(string value)
        {
            // A field is quoted only if it contains a comma, a double quote or a newline, and any
            // inner quotes are doubled. For example, a"b,c becomes "a""b,c", while abc passes
            // through unchanged.
            return value.Contains(',') || value.Contains('"') || value.Contains('\n')
                ? $"\"{value.Replace("\"", "\"\"")}\""
                : value;
        }
    }
}
