/*
 * Drives the search service over a temporary folder. One test cancels a search from its own
 * progress callback and at once starts a second one on the same service. It checks that the second
 * search still reports its match after the first ends. The other test checks that a symbolic link
 * back to an ancestor folder does not make the walk scan a file twice.
 */
using Convert2IDML.ConversionWizard;

namespace Convert2IDML.Tests
{
    /// <summary>The Conversion Center's search walk over the chosen folders.</summary>
    public sealed class WizardSearchTests : IDisposable
    {
        /// <summary>
        /// A long bound, so a hang fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        private readonly string _folder = Directory.CreateTempSubdirectory("wizard-search-").FullName;
        private readonly ConversionWizardSearchService _service = new();

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void A_search_started_right_after_a_cancel_keeps_its_own_validation_session()
        {
            // An InDesign document's head: its GUID, then "DOCUMENT".
            var indd = Path.Combine(_folder, "brochure.indd");
            File.WriteAllBytes(indd, [0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D, .."DOCUMENT"u8]);
            var matches = new List<ConversionWizardFileItem>();
            // Set with the first search's task only after SearchAsync has returned it, so the
            // nested callback can wait on a task it could not otherwise reach.
            var firstSearch = new TaskCompletionSource<Task>();
            var secondScanning = new ManualResetEventSlim();
            Task second = null;

            // The user cancels the first search at its first file and at once starts another; the
            // first one ends only once the second has begun scanning.
            var first = Search(_ =>
            {
                // Progress can fire more than once. After the second search exists, later calls do
                // nothing.
                if (second is not null)
                    return;
                _service.Cancel();
                second = Search(_ =>
                {
                    secondScanning.Set();
                    // Holds the second search mid-scan until the first search has finished, so the
                    // first one ends while the second is still working.
                    Assert.True(firstSearch.Task.Result.Wait(Wait));
                }, matches.Add);
                // The first search's callback does not return until the second is scanning, which
                // keeps the cancel and restart overlapping.
                Assert.True(secondScanning.Wait(Wait));
            }, null);
            firstSearch.SetResult(first);

            Assert.True(first.Wait(Wait));
            Assert.True(second.Wait(Wait));
            Assert.Equal(indd, Assert.Single(matches).SourcePath);
        }

        [Fact]
        public void A_link_back_to_an_ancestor_folder_is_walked_once()
        {
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), "notes");
            var sub = Directory.CreateDirectory(Path.Combine(_folder, "sub")).FullName;
            Directory.CreateSymbolicLink(Path.Combine(sub, "back"), _folder);
            ConversionWizardSearchService.Progress last = null;

            Assert.True(Search(p => last = p, null).Wait(Wait));

            // The folder holds a single file. A walk that followed the link back into the folder
            // would count notes.txt again.
            Assert.Equal(1, last.ScannedCount);
        }

        private Task Search(Action<ConversionWizardSearchService.Progress> onProgress, Action<ConversionWizardFileItem> onMatch) =>
            _service.SearchAsync(
                new ConversionWizardSearchService.Scope(ConversionWizardSearchService.ScopeKind.SelectedFolders, new[] { _folder }),
                new HashSet<WizardDocumentType> { WizardDocumentType.Indd },
                ConversionDestinationURL.OutputLocation.AlongsideSource,
                ignoreWizardCreatedOutputs: false,
                onProgress,
                onMatch,
                onComplete: null);
    }
}
