/*
 * Holds a snapshot of one file's paths, size and last write time, taken when Create runs.
 */
namespace ObviLix.Core.Conversion;

public class HeicFileInfo
{
    public required string FullPath { get; init; }
    public required string RelativePath { get; init; }
    public required string FileName { get; init; }
    public required string Directory { get; init; }
    public long FileSize { get; init; }
    public DateTime LastWriteTime { get; init; }

    /// <summary>
    /// For root C:\Photos and C:\Photos\2023\a.heic, RelativePath is 2023\a.heic. If the file does
    /// not exist, size 0 and DateTime.MinValue are used instead of failing.
    /// </summary>
    public static HeicFileInfo? Create(string fullPath, string rootPath)
    {
        var fileInfo = new FileInfo(fullPath);
        var relativePath = Path.GetRelativePath(rootPath, fullPath);

        return new HeicFileInfo
        {
            FullPath = fullPath,
            RelativePath = relativePath,
            FileName = fileInfo.Name,
            Directory = fileInfo.DirectoryName ?? "",
            FileSize = fileInfo.Exists ? fileInfo.Length : 0,
            LastWriteTime = fileInfo.Exists ? fileInfo.LastWriteTime : DateTime.MinValue
        };
    }
}
