/*
 * Runs the wizard's preference facade against a temporary folder tree. It checks the defaults when
 * nothing is saved and that each saved choice reads back. It also checks that a settings file left
 * in the Documents folder moves to LocalLow and gains the columns added since it was written. The
 * partial class at the end points both product folders under ProductFoldersRoot. The constructor
 * sets that root before each test, and Dispose deletes it.
 */
using System.Text.Json;
using Convert2IDML.ConversionWizard;

namespace Convert2IDML.Tests
{
    /// <summary>The wizard's saved choices, read back through the same facade the wizard uses.</summary>
    public sealed class WizardPreferencesTests : IDisposable
    {
        /// <summary>
        /// The static root has to be set before any load or save, so that each test starts from an
        /// empty tree and never reaches the host's real folders.
        /// </summary>
        public WizardPreferencesTests() =>
            ConversionWizardPreferences.ProductFoldersRoot = Directory.CreateTempSubdirectory("wizard-prefs-").FullName;

        public void Dispose() => Directory.Delete(ConversionWizardPreferences.ProductFoldersRoot, recursive: true);

        [Fact]
        public void Saved_choices_load_back_and_missing_ones_take_their_defaults()
        {
            Assert.True(ConversionWizardPreferences.LoadShowOnStartup());
            Assert.Equal(ConversionWizardColumnPreferences.DefaultVisible, ConversionWizardPreferences.LoadVisibleColumns());

            ConversionWizardPreferences.SaveShowOnStartup(false);
            ConversionWizardPreferences.SaveShowLargeBatchWarning(false);
            ConversionWizardPreferences.SaveIgnoreWizardOutputs(false);
            ConversionWizardPreferences.SaveSearchScopeMode(ConversionWizardSearchScope.SelectedFolders);
            ConversionWizardPreferences.SaveSearchFolders(new[] { @"C:\Jobs", @"D:\Archive" });
            ConversionWizardPreferences.SaveVisibleColumns(new[] { ConversionWizardColumn.Checkbox, ConversionWizardColumn.OutputSize });
            ConversionWizardPreferences.SaveSelectedSearchDocumentTypes(new[] { WizardDocumentType.Idml, WizardDocumentType.Pdf });

            Assert.False(ConversionWizardPreferences.LoadShowOnStartup());
            Assert.False(ConversionWizardPreferences.LoadShowLargeBatchWarning());
            // This value is never saved in the test, so it reads back its default of true even
            // though other choices were written.
            Assert.True(ConversionWizardPreferences.LoadShowSearchCompleteSummary());
            Assert.False(ConversionWizardPreferences.LoadIgnoreWizardOutputs());
            var (scope, folders) = ConversionWizardPreferences.LoadSearchScopeAndFolders();
            Assert.Equal(ConversionWizardSearchScope.SelectedFolders, scope);
            Assert.Equal(new[] { @"C:\Jobs", @"D:\Archive" }, folders);
            Assert.Equal(new HashSet<ConversionWizardColumn> { ConversionWizardColumn.Checkbox, ConversionWizardColumn.OutputSize },
                ConversionWizardPreferences.LoadVisibleColumns());
            // Pdf is not a type this build converts, so it is not kept.
            Assert.Equal(new HashSet<WizardDocumentType> { WizardDocumentType.Idml },
                ConversionWizardPreferences.LoadSelectedSearchDocumentTypes());
        }

        [Fact]
        public void A_file_left_in_Documents_moves_to_LocalLow_and_gains_columns_added_since()
        {
            var documents = Path.Combine(ConversionWizardPreferences.ProductFoldersRoot, "Documents");
            Directory.CreateDirectory(documents);
            // Every column except ConversionTime is listed as already introduced, which makes
            // ConversionTime the one added since the file was written.
            var introduced = ConversionWizardColumnPreferences.AllColumns
                .Where(c => c != ConversionWizardColumn.ConversionTime).Select(c => c.ToString());
            // The file uses camelCase property names and "selectedFolders" as the scope text. Both
            // are what the loader reads from the old location.
            File.WriteAllText(Path.Combine(documents, ConversionWizardSettingsFiles.FileName), JsonSerializer.Serialize(new
            {
                searchScopeMode = "selectedFolders",
                searchFolders = new[] { @"E:\Old" },
                visibleColumns = new[] { "FileName" },
                introducedColumns = introduced
            }));

            var (scope, folders) = ConversionWizardPreferences.LoadSearchScopeAndFolders();
            var columns = ConversionWizardPreferences.LoadVisibleColumns();

            Assert.Equal(ConversionWizardSearchScope.SelectedFolders, scope);
            Assert.Equal(new[] { @"E:\Old" }, folders);
            // Checkbox is expected beside the saved FileName. ConversionTime is added because the
            // file did not list it as introduced.
            var expected = new[] { ConversionWizardColumn.Checkbox, ConversionWizardColumn.FileName, ConversionWizardColumn.ConversionTime };
            Assert.Equal(expected.ToHashSet(), columns);
            // Loading moves the file rather than copying it. The Documents copy is gone, and the
            // LocalLow copy holds the merged columns in that order and now lists every column as
            // introduced.
            Assert.False(File.Exists(Path.Combine(documents, ConversionWizardSettingsFiles.FileName)));
            var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                ConversionWizardPreferences.ProductFoldersRoot, "LocalLow", ConversionWizardSettingsFiles.FileName))).RootElement;
            Assert.Equal(expected.Select(c => c.ToString()), saved.GetProperty("visibleColumns").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(ConversionWizardColumnPreferences.AllColumns.Length, saved.GetProperty("introducedColumns").GetArrayLength());
        }
    }
}

namespace Convert2IDML.ConversionWizard
{
    /// <summary>The product folders, under a temporary root instead of the host application's.</summary>
    public static partial class ConversionWizardPreferences
    {
        /// <summary>
        /// Null until a test's constructor sets it. Both directory helpers below build on it.
        /// </summary>
        internal static string ProductFoldersRoot;

        /// <summary>
        /// The two product folders sit side by side under the root, named LocalLow and Documents,
        /// and the tests build the same paths by hand.
        /// </summary>
        private static string LocalLowProductDirectory() => Path.Combine(ProductFoldersRoot, "LocalLow");

        private static string DocumentsProductDirectory() => Path.Combine(ProductFoldersRoot, "Documents");
    }
}
