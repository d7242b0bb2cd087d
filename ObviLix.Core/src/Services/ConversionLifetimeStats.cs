namespace ObviLix.Core.Services;

/// <summary>
/// All-time count of successful format jobs, kept as a number in a small file beside the history.
/// </summary>
public static class ConversionLifetimeStats
{
    private static readonly string StatsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObviLix", "lifetime_stats.txt");

    /// <summary>A missing or unreadable count reads as 0.</summary>
    public static long GetSuccessfulFormatJobs()
        => File.Exists(StatsPath) && long.TryParse(File.ReadAllText(StatsPath), out var total) ? total : 0;

    public static void AddSuccessfulFormatJobs(int count)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatsPath)!);
        File.WriteAllText(StatsPath, (GetSuccessfulFormatJobs() + count).ToString());
    }
}
