/*
 * Builds output base names by replacing {name}, {date} and {counter} in a pattern.
 */
namespace ObviLix.Core.Conversion;

public static class NamingPattern
{
    private static int _counter;

    public static void ResetCounter() => _counter = 0;

    public static string Apply(HeicFileInfo file, string pattern)
    {
        // The static counter rises on every call, even when the pattern has no {counter}. Call
        // ResetCounter before a batch so the third call gives "IMG_1_0003" for "{name}_{counter}".
        _counter++;

        var nameWithoutExt = Path.GetFileNameWithoutExtension(file.FileName);
        var dateStr = File.GetLastWriteTime(file.FullPath).ToString("yyyy-MM-dd");

        return pattern
            .Replace("{name}", nameWithoutExt)
            .Replace("{date}", dateStr)
            .Replace("{counter}", _counter.ToString("D4"));
    }

    /// <summary>Preset naming patterns (no extension).</summary>
    public static readonly string[] Presets =
    [
        "{name}",
        "{name}_converted",
        "{date}_{name}",
        "{name}_{counter}",
        "{date}_{name}_{counter}",
    ];
}
