/*
 * Writes conversion history as UTF-8 CSV files, either one row per session or one row per file of
 * a single session, each under a fixed header line.
 */
namespace ObviLix.Core.History;

public static class CsvExporter
{
    public static void ExportSessionSummary(IEnumerable<ConversionSession> sessions, string path)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Date,Formats,Total,Success,Failed,Skipped,Elapsed (s),Input Directory");
        foreach (var s in sessions)
        {
            sb.AppendLine(string.Join(",",
                Escape(s.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")),
                Escape(string.Join(";", s.Formats)),
                s.TotalFiles,
                s.SuccessCount,
                s.FailureCount,
                s.SkippedCount,
                s.ElapsedSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                Escape(s.InputDirectory ?? "")));
        }
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
    }

    public static void ExportSessionDetails(ConversionSession session, string path)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Source File,Output File,Input Size (bytes),Output Size (bytes),Status,Error");
        foreach (var f in session.Files)
        {
            sb.AppendLine(string.Join(",",
                Escape(f.SourceFileName),
                Escape(Path.GetFileName(f.OutputPath)),
                f.InputSize,
                f.OutputSize,
                f.Status,
                Escape(f.Error ?? "")));
        }
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
    }

    private static string Escape(string value)
    {
        // Quotes any field holding a comma, quote or newline and doubles its inner quotes: say
        // "hi", ok becomes "say ""hi"", ok".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
