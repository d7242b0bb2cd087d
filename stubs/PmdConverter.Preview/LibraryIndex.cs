// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// the library index (each library root with the converted files recorded under it), persisted
// as JSON in %LOCALAPPDATA%/PmdConverter.Preview/libraries.json.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmdConverter.Preview;

public static class LibraryIndex
{
    private static readonly object Gate = new();
    private static List<LibraryRecord>? _libraries;

    private static string FilePath => Path.Combine(PreviewBootstrap.DataFolder, "libraries.json");

    /// <summary>Records one converted output under its library root (preferredRoot, else its folder).</summary>
    public static void Enqueue(string outputPath, string? preferredRoot) => Record([outputPath], preferredRoot);

    /// <summary>Records a batch of outputs under root (else each file's folder). Safe from any thread.</summary>
    public static void Flush(IEnumerable<string> outputPaths, string? root) => Record(outputPaths, root);

    /// <summary>Adds the files to their library, marks the library (and root, even with no files) as just used, saves.</summary>
    internal static void Record(IEnumerable<string> paths, string? root)
    {
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (root is not null)
                Get(root).LastOpenedUtc = now;

            foreach (var path in paths)
            {
                var full = Path.GetFullPath(path);
                var library = Get(root ?? Path.GetDirectoryName(full)!);
                library.Files.Add(full);
                library.LastOpenedUtc = now;
            }

            Save();
        }
    }

    /// <summary>The root of the library a file was recorded under, or null.</summary>
    internal static string? FindRoot(string path)
    {
        lock (Gate)
        {
            var full = Path.GetFullPath(path);
            return Load().FirstOrDefault(l => l.Files.Contains(full))?.FolderPath;
        }
    }

    internal static List<RecentLibraryEntry> Recent(int max)
    {
        lock (Gate)
        {
            return Load()
                .OrderByDescending(l => l.LastOpenedUtc)
                .Take(max)
                .Select(l => new RecentLibraryEntry
                {
                    FolderPath = l.FolderPath,
                    FileCount = l.Files.Count,
                    LastOpenedUtc = l.LastOpenedUtc
                })
                .ToList();
        }
    }

    internal static void Remove(string folder)
    {
        lock (Gate)
        {
            var key = Normalize(folder);
            Load().RemoveAll(l => string.Equals(l.FolderPath, key, StringComparison.OrdinalIgnoreCase));
            Save();
        }
    }

    internal static void Clear()
    {
        lock (Gate)
        {
            Load().Clear();
            Save();
        }
    }

    private static LibraryRecord Get(string folder)
    {
        var key = Normalize(folder);
        var libraries = Load();
        var library = libraries.FirstOrDefault(l => string.Equals(l.FolderPath, key, StringComparison.OrdinalIgnoreCase));
        if (library is null)
        {
            library = new LibraryRecord { FolderPath = key };
            libraries.Add(library);
        }

        return library;
    }

    private static string Normalize(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private static List<LibraryRecord> Load()
    {
        if (_libraries is null)
        {
            _libraries = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<LibraryRecord>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }

        return _libraries;
    }

    private static void Save()
    {
        Directory.CreateDirectory(PreviewBootstrap.DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Load()));
    }

    private sealed class LibraryRecord
    {
        public string FolderPath { get; set; } = "";

        public DateTimeOffset LastOpenedUtc { get; set; }

        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The search trial: users without Plus get a fixed number of library searches, counted in
/// %LOCALAPPDATA%/PmdConverter.Preview/search-trial.txt. Plus users are not counted.
/// </summary>
internal static class SearchTrial
{
    internal const int Limit = 10;
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(PreviewBootstrap.DataFolder, "search-trial.txt");

    internal static SearchTrialStatus Status()
    {
        lock (Gate)
        {
            var remaining = Math.Max(0, Limit - Used());
            return new SearchTrialStatus(!PreviewBootstrap.HasPlus && remaining > 0, remaining, Limit);
        }
    }

    /// <summary>Counts one search; false (nothing counted) when the trial is used up. Plus users always pass.</summary>
    internal static bool TryUse()
    {
        if (PreviewBootstrap.HasPlus)
            return true;

        lock (Gate)
        {
            var used = Used();
            if (used >= Limit)
                return false;

            Directory.CreateDirectory(PreviewBootstrap.DataFolder);
            File.WriteAllText(FilePath, (used + 1).ToString());
            return true;
        }
    }

    /// <summary>Searches used so far; an unreadable count counts as used up.</summary>
    private static int Used()
    {
        if (!File.Exists(FilePath))
            return 0;
        return int.TryParse(File.ReadAllText(FilePath).Trim(), out var used) && used >= 0 ? used : Limit;
    }
}
