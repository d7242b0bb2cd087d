/*
 * Tests that ConversionHistoryService keeps its sessions in a JSON file under the local
 * application data folder, and that CsvExporter writes session summaries and per-file details as
 * CSV. The history test clears the file first, so sessions from earlier runs do not affect the
 * counts.
 */
using System.Text;
using ObviLix.Core.History;

namespace ObviLix.Core.Tests;

public class HistoryTests
{
    [Fact]
    public void KeepsTheNewest100SessionsAndSurvivesACorruptFile()
    {
        var history = new ConversionHistoryService();
        history.ClearHistory();
        // 102 sessions is two over the cap, so the two oldest, s0 and s1, must be dropped.
        for (var i = 0; i < 102; i++)
            history.AddSession(new ConversionSession { Id = $"s{i}", InputDirectory = "/in", TotalFiles = i });

        // A new service instance reads the file, which shows the sessions were written to disk;
        // the newest comes first.
        var sessions = new ConversionHistoryService().GetSessions();
        Assert.Equal(100, sessions.Count);
        Assert.Equal(("s101", "s2"), (sessions[0].Id, sessions[^1].Id));
        Assert.Equal(55, history.GetSession("s55")!.TotalFiles);
        Assert.Null(history.GetSession("s1"));

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviLix", "conversion_history.json");
        // With corrupt JSON the history reads as empty instead of throwing, and the next add
        // starts a usable file.
        File.WriteAllText(file, "{ not json");
        Assert.Empty(history.GetSessions());
        history.AddSession(new ConversionSession { Id = "fresh", InputDirectory = "/in" });
        Assert.Equal("fresh", Assert.Single(history.GetSessions()).Id);

        history.ClearHistory();
        Assert.Empty(history.GetSessions());
    }

    [Fact]
    public void ExportsCsvWithQuotedFields()
    {
        var folder = TestImages.TempFolder();
        // The fields hold quotes, commas and a newline, so the CSV quoting is exercised.
        var session = new ConversionSession
        {
            Timestamp = new DateTime(2024, 5, 6, 7, 8, 9),
            Formats = ["jpg", "png"],
            InputDirectory = "/photos/a \"b\", c",
            TotalFiles = 2, SuccessCount = 1, FailureCount = 1, ElapsedSeconds = 12.34,
            Files =
            [
                new() { SourceFileName = "a.heic", OutputPath = "/out/a.jpg", InputSize = 10, OutputSize = 5 },
                new() { SourceFileName = "b,c.heic", Status = "failed", Error = "bad\nfile" },
            ],
        };
        var summary = Path.Combine(folder, "summary.csv");
        CsvExporter.ExportSessionSummary([session, new ConversionSession()], summary);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(Encoding.UTF8.GetPreamble(), File.ReadAllBytes(summary)[..3]);
        // Formats are joined with ';', elapsed seconds keep one decimal (12.34 becomes 12.3), and
        // a field with a comma or quote is wrapped in quotes with inner quotes doubled.
        Assert.Equal(
            ["Date,Formats,Total,Success,Failed,Skipped,Elapsed (s),Input Directory",
             "2024-05-06 07:08:09,jpg;png,2,1,1,0,12.3,\"/photos/a \"\"b\"\", c\""],
            File.ReadAllLines(summary)[..2]);
        // A default session writes zero counts, 0.0 seconds and an empty input directory.
        Assert.EndsWith(",0,0,0,0,0.0,", File.ReadAllLines(summary)[2]);

        var details = Path.Combine(folder, "details.csv");
        CsvExporter.ExportSessionDetails(session, details);
        // The output column keeps only the file name, missing sizes become 0, and the newline in
        // the error stays inside a quoted field. Line endings are normalised so the check holds on
        // any platform.
        Assert.Equal(
            "Source File,Output File,Input Size (bytes),Output Size (bytes),Status,Error\n" +
            "a.heic,a.jpg,10,5,success,\n" +
            "\"b,c.heic\",,0,0,failed,\"bad\nfile\"\n",
            File.ReadAllText(details).Replace("\r\n", "\n"));
    }
}
