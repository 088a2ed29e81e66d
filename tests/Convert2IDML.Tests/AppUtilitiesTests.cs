/*
 * Covers three helpers: setting a status row by tracking id, shortening a file name for display,
 * and trimming old dated entries from a log file.
 */
using Convert2IDML.ConversionStatusUtilities;
using Convert2IDML.Utilities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Tests
{
    /// <summary>The app's small helpers: status rows, shortened file names and the log trim at start.</summary>
    public sealed class AppUtilitiesTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("app-utilities-").FullName;

        public void Dispose() => Directory.Delete(_folder, recursive: true);

        [Fact]
        public void A_status_update_for_an_id_not_in_the_list_changes_no_row()
        {
            // Neither an id absent from a filled list nor any id against an empty list may raise
            // or change a row.
            var first = new FileData { FileTrackingId = Guid.NewGuid(), Status = ConversionStatusStates.InConversion };
            var rows = new List<FileData> { first, new FileData { FileTrackingId = Guid.NewGuid() } };

            new FileConversionData().UpdateFileStatusToCompletedSuccessfully(Guid.NewGuid(), rows);
            new FileConversionData().UpdateFileStatusToErrorStatus(Guid.NewGuid(), new List<FileData>());

            Assert.Equal(ConversionStatusStates.InConversion, first.Status);
        }

        [Fact]
        public void A_long_path_or_extension_with_a_short_name_is_shortened_to_the_name()
        {
            // The directory is dropped and "..." goes between name and extension: "report" plus
            // "..." plus ".indd"; a long extension is kept whole after "notes...".
            Assert.Equal("report....indd",
                FilePathNameUtilities.FileNameTrimMiddle("/home/designer/projects/spring-catalogue/report.indd"));
            Assert.Equal("notes....backup-of-the-spring-catalogue-layout",
                FilePathNameUtilities.FileNameTrimMiddle("notes.backup-of-the-spring-catalogue-layout"));
        }

        [Fact]
        public void Trimming_the_log_keeps_recent_entries_with_their_undated_lines_and_drops_old_ones()
        {
            var log = Path.Combine(_folder, "app.log");
            // Undated lines, blank or stack trace, belong to the dated entry above them: the blank
            // after the 30-day-old entry goes with it, while the stack line and blank after
            // today's error are kept.
            var old = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 10:00:00 [INF] old entry";
            var recent = DateTime.Now.ToString("yyyy-MM-dd") + " 10:00:00 [ERR] recent failure";
            var stackLine = "   at Convert2IDML.FileConversionSE.FileConversion.ConvertFiles()";
            var later = DateTime.Now.ToString("yyyy-MM-dd") + " 10:00:01 [INF] later entry";
            File.WriteAllLines(log, new[] { old, "", recent, stackLine, "", later });

            new LogUtilities().TrimLogFile(log);

            Assert.Equal(new[] { recent, stackLine, "", later }, File.ReadAllLines(log));
        }
    }
}
