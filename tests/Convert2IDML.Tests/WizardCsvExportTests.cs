/*
 * Checks the CSV export of grid rows. Visible columns come out in grid order whatever order the
 * set gives them in, and the source and destination paths follow. Fields with commas or quotes are
 * quoted, with inner quotes doubled. The file starts with exactly one UTF-8 byte order mark. Items
 * are built under a per-test temporary folder, so every path is real.
 */
using Convert2IDML.ConversionWizard;

namespace Convert2IDML.Tests
{
    /// <summary>The Conversion Center's CSV export of the rows it shows.</summary>
    public sealed class WizardCsvExportTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("wizard-csv-").FullName;

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void Writes_the_visible_columns_in_grid_order_then_the_source_and_destination_paths()
        {
            var ready = Item("Spring, \"Sale\".indd", ConversionWizardFileItem.StatusKind.Ready, selected: true);
            var converted = Item("Annual.indd", ConversionWizardFileItem.StatusKind.Converted, selected: false);
            // Only the converted item has an output on disk, and its destination is expected as
            // that exact path.
            var output = Path.Combine(_folder, "Annual_idml", "Annual.idml");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllText(output, "idml");
            var csv = Path.Combine(_folder, "results.csv");

            ConversionWizardCSVExporter.Write(
                new[] { ready, converted },
                new HashSet<ConversionWizardColumn> { ConversionWizardColumn.Status, ConversionWizardColumn.FileName, ConversionWizardColumn.Checkbox },
                ConversionDestinationURL.OutputLocation.AlongsideSource,
                csv);

            var bytes = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            // The mark is trimmed before splitting so the header line compares as plain text.
            var lines = File.ReadAllText(csv).TrimStart('\uFEFF').Split('\n');
            // Checkbox is listed last in the set yet comes first as Selected, with IsSelected
            // written as Yes or No. For the ready item, each quote in "Spring, \"Sale\"" becomes
            // an underscore in the derived destination, and the folder name gains "_idml".
            Assert.Equal(new[]
            {
                "Selected,File Name,Status,Source Path,Destination Path",
                $"Yes,\"Spring, \"\"Sale\"\".indd\",Ready,\"{ready.SourcePath.Replace("\"", "\"\"")}\"," +
                $"\"{Path.Combine(_folder, "Spring, _Sale__idml", "Spring, _Sale_.idml")}\"",
                $"No,Annual.indd,Converted,{converted.SourcePath},{output}"
            }, lines);
        }

        [Fact]
        public void Starts_with_a_single_byte_order_mark()
        {
            var csv = Path.Combine(_folder, "results.csv");

            ConversionWizardCSVExporter.Write(
                new[] { Item("Annual.indd", ConversionWizardFileItem.StatusKind.Ready, selected: true) },
                new HashSet<ConversionWizardColumn> { ConversionWizardColumn.FileName },
                ConversionDestinationURL.OutputLocation.AlongsideSource,
                csv);

            // Thirteen bytes are the three-byte mark plus the ten of "File Name,", so a second
            // mark would push the header text out of this window.
            Assert.Equal("\uFEFFFile Name,", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(csv)[..13]));
        }

        private ConversionWizardFileItem Item(string name, ConversionWizardFileItem.StatusKind status, bool selected) => new()
        {
            Id = Guid.NewGuid(),
            SourcePath = Path.Combine(_folder, name),
            FileName = name,
            ParentPath = _folder,
            DocumentTypeTitle = "InDesign",
            Status = status,
            IsSelected = selected
        };
    }
}
