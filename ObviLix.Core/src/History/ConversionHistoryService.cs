/*
 * Keeps past conversion sessions as indented camel-case JSON in one file under the local
 * application data folder, newest first and capped at 100. Every call reads the file afresh:
 * AddSession loads the list through GetSessions, inserts at the front, trims, and rewrites it
 * through Save, and GetSession searches a fresh read. Failures are swallowed, so a failed read
 * gives an empty list and a failed write leaves the file untouched.
 */
using System.Text.Json;

namespace ObviLix.Core.History;

public class ConversionHistoryService
{
    private const int MaxSessions = 100;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObviLix", "conversion_history.json");

    public List<ConversionSession> GetSessions()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return new List<ConversionSession>();
            var json = File.ReadAllText(HistoryPath);
            // A JSON literal null deserializes to null, so it is also mapped to an empty list.
            return JsonSerializer.Deserialize<List<ConversionSession>>(json, JsonOptions) ?? new List<ConversionSession>();
        }
        catch { return new List<ConversionSession>(); }
    }

    public void AddSession(ConversionSession session)
    {
        try
        {
            var sessions = GetSessions();
            // An unreadable file (locked for a moment, say) reads as empty too; reading it again
            // throws then, so the earlier history isn't overwritten.
            if (sessions.Count == 0 && File.Exists(HistoryPath)) File.ReadAllText(HistoryPath);
            // Index 0 holds the newest session. With 100 stored, adding one makes 101, and
            // RemoveRange(100, 1) then drops the oldest.
            sessions.Insert(0, session);
            if (sessions.Count > MaxSessions) sessions.RemoveRange(MaxSessions, sessions.Count - MaxSessions);
            Save(sessions);
        }
        catch { }
    }

    /// <summary>
    /// Returns null when no stored session has this id.
    /// </summary>
    public ConversionSession? GetSession(string id) => GetSessions().FirstOrDefault(s => s.Id == id);

    public void ClearHistory()
    {
        try { if (File.Exists(HistoryPath)) File.Delete(HistoryPath); }
        catch { }
    }

    private void Save(List<ConversionSession> sessions)
    {
        var dir = Path.GetDirectoryName(HistoryPath);
        // Creates the ObviLix folder on first save, because File.WriteAllText will not create
        // missing directories.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(sessions, JsonOptions);
        File.WriteAllText(HistoryPath, json);
    }
}
