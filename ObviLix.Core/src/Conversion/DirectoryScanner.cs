/*
 * Finds files with a .heic or .heif extension under a starting directory and turns each into a
 * HeicFileInfo whose relative path is measured from that directory. There are two walks over the
 * same logic. ScanDirectory and ScanDirectoryFlat return a lazy iterator that touches the disk
 * only while it is enumerated. ScanDirectoryAsync fills a list on the thread pool and reports
 * progress as it goes. Both walks skip unreadable directories and files, and also skip
 * reparse-point subdirectories. GetFileInfo and IsHeicFile check a single path instead.
 */
namespace ObviLix.Core.Conversion;

public class DirectoryScanner
{
    /// <summary>
    /// The entries are lowercase with a leading dot, so IsHeicFile and GetFileInfo lowercase the
    /// path's extension before comparing; "IMG.HEIC" yields ".heic" and matches.
    /// </summary>
    private static readonly string[] HeicExtensions = [".heic", ".heif"];

    public IEnumerable<HeicFileInfo> ScanDirectory(string path, bool recursive = true)
    {
        return ScanDirectoryInternal(path, path, recursive);
    }

    public IEnumerable<HeicFileInfo> ScanDirectoryFlat(string path)
    {
        return ScanDirectoryInternal(path, path, recursive: false);
    }

    public async Task<List<HeicFileInfo>> ScanDirectoryAsync(
        string path,
        bool recursive,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<HeicFileInfo>();
        // Passed by ref through every recursive call, so all levels add to one shared directory
        // count.
        var dirsScanned = 0;

        // Directory.EnumerateFiles/Directories are synchronous IO.
        // Push the walk to the thread pool so directory listing runs off the UI thread.
        await Task.Run(() =>
        {
            // The start path is passed as both path and root, so relative paths start below the
            // directory the caller chose.
            ScanWithProgress(path, path, recursive, results, ref dirsScanned, progress, cancellationToken);
        }, cancellationToken);

        return results;
    }

    private void ScanWithProgress(
        string path,
        string rootPath,
        bool recursive,
        List<HeicFileInfo> results,
        ref int dirsScanned,
        IProgress<ScanProgress>? progress,
        CancellationToken ct)
    {
        // Cancellation is checked on entering each directory and before each file. The exception
        // leaves Task.Run, so a cancelled scan returns no partial list.
        ct.ThrowIfCancellationRequested();

        if (!Directory.Exists(path)) return;

        dirsScanned++;
        // This report is sent before the directory's own files are added, so the count it carries
        // covers only earlier directories.
        progress?.Report(new ScanProgress(dirsScanned, results.Count, path));

        foreach (var ext in HeicExtensions)
        {
            IEnumerable<string> files;
            try
            {
                // Each extension is listed separately, so a failure for one pattern skips only
                // that pattern in this directory.
                files = Directory.EnumerateFiles(path, $"*{ext}", SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            catch (IOException) { continue; }

            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var info = HeicFileInfo.Create(file, rootPath);
                    if (info != null) results.Add(info);
                }
                catch { /* Skip inaccessible files */ }
            }
        }

        // A flat scan stops here, after the top directory's files.
        if (!recursive) return;

        IEnumerable<string> subdirs;
        try
        {
            subdirs = Directory.EnumerateDirectories(path);
        }
        catch (UnauthorizedAccessException) { return; }
        catch (DirectoryNotFoundException) { return; }
        catch (IOException) { return; }

        foreach (var dir in subdirs)
        {
            // Symlinks and junctions are skipped, which keeps the walk from looping. A directory
            // whose attributes cannot be read is skipped too.
            bool isReparsePoint = false;
            try
            {
                var attrs = File.GetAttributes(dir);
                if (attrs.HasFlag(FileAttributes.ReparsePoint)) isReparsePoint = true;
            }
            catch { isReparsePoint = true; }

            if (isReparsePoint) continue;

            ScanWithProgress(dir, rootPath, recursive, results, ref dirsScanned, progress, ct);
        }
    }

    private IEnumerable<HeicFileInfo> ScanDirectoryInternal(string path, string rootPath, bool recursive)
    {
        if (!Directory.Exists(path)) yield break;

        foreach (var ext in HeicExtensions)
        {
            IEnumerable<string> files;
            try
            {
                // The listing is assigned inside try and iterated outside it, because C# does not
                // allow yield return inside a try block that has a catch.
                files = Directory.EnumerateFiles(path, $"*{ext}", SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            catch (IOException) { continue; }

            foreach (var file in files)
            {
                HeicFileInfo? info = null;
                try { info = HeicFileInfo.Create(file, rootPath); }
                catch { continue; }
                if (info != null) yield return info;
            }
        }

        if (!recursive) yield break;

        IEnumerable<string> subdirs;
        try
        {
            subdirs = Directory.EnumerateDirectories(path);
        }
        catch (UnauthorizedAccessException) { yield break; }
        catch (DirectoryNotFoundException) { yield break; }
        catch (IOException) { yield break; }

        foreach (var subdir in subdirs)
        {
            bool isReparsePoint = false;
            try
            {
                var attrs = File.GetAttributes(subdir);
                if (attrs.HasFlag(FileAttributes.ReparsePoint))
                    isReparsePoint = true;
            }
            catch { isReparsePoint = true; }

            if (isReparsePoint)
                continue;

            // Each level of nesting adds one iterator layer, and files come out depth-first.
            foreach (var file in ScanDirectoryInternal(subdir, rootPath, recursive: true))
                yield return file;
        }
    }

    /// <summary>
    /// Returns null if the file is missing, if its extension is not HEIC/HEIF, or if Create throws.
    /// For example, "shot.HEIF" lowercases to ".heif" and is accepted.
    /// </summary>
    public HeicFileInfo? GetFileInfo(string filePath, string rootPath)
    {
        if (!File.Exists(filePath)) return null;

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (!HeicExtensions.Contains(ext)) return null;

        try
        {
            return HeicFileInfo.Create(filePath, rootPath);
        }
        catch { return null; }
    }

    /// <summary>
    /// Checks the name only, not existence or content. A path with no extension gives "" and
    /// returns false.
    /// </summary>
    public static bool IsHeicFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return HeicExtensions.Contains(ext);
    }
}
