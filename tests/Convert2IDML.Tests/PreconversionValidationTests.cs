/*
 * Checks the gate that decides which submitted entries go on to conversion. A list holding a blank
 * entry, a folder, one real file and a path that does not exist must keep just the file and report
 * ErrorButContinue. A list holding only a folder must report ErrorHalt with the directories-only
 * message and keep no files.
 */
using Convert2IDML.FileConversionSE;
using Convert2IDML.Utilities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Tests
{
    /// <summary>The main window's gate before converting: which submitted entries go on, and when the batch halts.</summary>
    public sealed class PreconversionValidationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder. The folder
        /// is also the directory entry that the validator has to drop.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("preconversion-tests-").FullName;

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void Drops_directories_missing_and_blank_entries_and_continues_with_the_files()
        {
            var file = Path.Combine(_folder, "layout.indd");
            File.WriteAllText(file, "x");

            // The rejected entries sit on both sides of the real file, so the expected one-item
            // list also shows the file keeps its place among them.
            var results = new PreconversionValidation().PreconversionValidateFileList(
                new List<string> { "", _folder, file, Path.Combine(_folder, "gone.indd") });

            Assert.Equal(PreconversionStatusResult.ErrorButContinue, results.Status);
            Assert.Equal(new[] { file }, results.validatedFileList);
        }

        [Fact]
        public void Halts_when_only_directories_were_submitted()
        {
            var results = new PreconversionValidation().PreconversionValidateFileList(new List<string> { _folder });

            Assert.Equal(PreconversionStatusResult.ErrorHalt, results.Status);
            Assert.Equal(FenleLioSeConstants.ERROR_MESSAGE_SUBMISSION_ONLY_DIRECTORIES, results.Message);
            Assert.Empty(results.validatedFileList);
        }
    }
}
