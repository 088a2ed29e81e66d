/*
 * Tests the app side of the worker against the real executable: ConversionWizardProcessPool runs a
 * job and reports a completion through its callback, ValidationWorkerSession checks files one call
 * at a time, and ConversionDestinationNormalizer moves a reader's output to its sanitized name.
 * RunJob waits for the pool's callback and checks that exactly one completion arrives for the
 * started item id. Destination folders come from ConversionDestinationURL, whose naming the first
 * test pins down.
 */
using Convert2IDML.ConversionWizard;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Tests
{
    /// <summary>The app's end of the worker: the pool and validation session run the real worker beside this assembly.</summary>
    public sealed class ConversionWorkerHostTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("worker-host-tests-").FullName;

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void Pool_converts_a_signed_job_into_the_next_variation_folder()
        {
            var source = WriteFile("brochure.pdf", "%PDF-1.7\n%%EOF\n");
            var location = ConversionDestinationURL.OutputLocation.AlongsideSource;
            // AlongsideSource puts the output in a name_idml folder next to the source, here
            // brochure_idml/brochure.idml.
            var destination = ConversionDestinationURL.Destination(source, location, "idml");

            var completion = RunJob(MakeJob(source, destination), sign: true);

            Assert.True(completion.Succeeded, completion.ErrorMessage);
            Assert.Equal(("pdf", "idml"), (completion.DocumentType, completion.ExportType));
            Assert.Equal(Path.Combine(_folder, "brochure_idml", "brochure.idml"), destination);
            Assert.True(File.Exists(destination));
            // Once written, the same file is found as the existing destination and recognised as
            // wizard output.
            Assert.Equal(destination, ConversionDestinationURL.ExistingDestination(source, location, "idml"));
            Assert.True(ConversionDestinationURL.IsWizardCreatedOutput(destination));
            // Without overwrite the next conversion keeps this one.
            Assert.Equal(Path.Combine(_folder, "brochure_idml_1", "brochure.idml"),
                ConversionDestinationURL.Destination(source, location, "idml"));
        }

        [Fact]
        public void Pool_reports_a_refused_token_as_a_failed_completion()
        {
            var source = WriteFile("flyer.pdf", "%PDF-1.7\n%%EOF\n");
            var destination = Path.Combine(_folder, "flyer_idml", "flyer.idml");

            // Unsigned, the token names other.idml, so the worker refuses the digest and the pool
            // reports a failure, not a cancel, with no file written.
            var completion = RunJob(MakeJob(source, destination), sign: false);

            Assert.False(completion.Succeeded || completion.Canceled);
            Assert.Contains("DigestMismatch", completion.ErrorMessage);
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void Validation_session_classifies_files_and_counts_what_it_could_not_validate()
        {
            var pdf = WriteFile("valid.pdf", "%PDF-1.7\n%%EOF\n");
            var text = WriteFile("notes.pdf", "just some notes");
            var session = new ValidationWorkerSession();

            var valid = session.Validate(pdf, WizardDocumentType.Pdf);
            var invalid = session.Validate(text, WizardDocumentType.Pdf);
            session.Dispose();
            // After Dispose a call returns "unavailable" instead of throwing; only that call adds
            // to CouldntValidateCount, while the invalid file does not.
            var afterDispose = session.Validate(pdf, WizardDocumentType.Pdf);

            Assert.Equal((true, "ok"), (valid.Valid, valid.Classification));
            Assert.True(valid.Version > 0);
            Assert.Equal((false, "invalid"), (invalid.Valid, invalid.Classification));
            Assert.Equal((false, "unavailable"), (afterDispose.Valid, afterDispose.Classification));
            Assert.Equal(1, session.CouldntValidateCount);
        }

        /// <summary>
        /// Three cases: no earlier output, earlier output with overwrite, and earlier output
        /// without overwrite, where the move is refused, the reader's file stays, an error is set
        /// and finalPath still names the target.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void Normalizer_moves_the_readers_output_to_the_sanitized_leaf(bool destinationExists, bool overwrite)
        {
            var source = Path.Combine(_folder, "Q3: plan.indd");
            var readerOutput = WriteFile("Q3: plan.idml", "reader output");
            // The colon in the source name becomes an underscore in the final leaf.
            var leaf = Path.Combine(_folder, "Q3_ plan.idml");
            if (destinationExists)
                File.WriteAllText(leaf, "earlier output");

            var moved = ConversionDestinationNormalizer.TryEnsureIdmlInOutputDirectory(
                source, _folder, overwrite, out var finalPath, out var error);

            Assert.Equal(leaf, finalPath);
            Assert.Equal(!destinationExists || overwrite, moved);
            Assert.Equal(moved ? "reader output" : "earlier output", File.ReadAllText(leaf));
            Assert.Equal(!moved, File.Exists(readerOutput));
            Assert.Equal(moved, error == null);
        }

        private string WriteFile(string name, string content)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static ConversionJobSpec MakeJob(string source, string destination) =>
            ConversionJobSpec.Make(source, destination, "idml", null, "FenleLioSE",
                LowResolutionPreferenceStates.None, linkToLowResolutionImages: false);

        /// <summary>An unsigned run sends a token issued for another destination.</summary>
        private ConversionWizardWorkerCompletion RunJob(ConversionJobSpec job, bool sign)
        {
            // An unsigned run issues the token for the same source but other.idml, so its digest
            // does not match the job.
            var token = ConversionJobTokenIssuer.Issue(sign
                ? job
                : MakeJob(job.SourcePath, Path.Combine(_folder, "other.idml")));
            // The callback can run on another thread, hence the lock and the event.
            var completions = new List<ConversionWizardWorkerCompletion>();
            var done = new ManualResetEventSlim();
            var pool = new ConversionWizardProcessPool(c =>
            {
                lock (completions) completions.Add(c);
                done.Set();
            });
            var itemId = Guid.NewGuid();

            pool.StartJob(itemId, job, token);

            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no completion");
            // The short wait lets a second completion arrive before Assert.Single checks there was
            // only one.
            Thread.Sleep(200);
            var completion = Assert.Single(completions);
            Assert.Equal(itemId, completion.ItemId);
            return completion;
        }
    }
}

// ApplicationConstants.cs imports this namespace; its classes are not needed here.
namespace Convert2IDML.Entities
{
}
