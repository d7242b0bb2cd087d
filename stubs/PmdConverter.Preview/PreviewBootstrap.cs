// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// configuration (backend and Plus check) and the library's log file.
using PmdConverter.Preview.Abstractions;

namespace PmdConverter.Preview;

public static class PreviewBootstrap
{
    private static Func<bool>? _hasPlus;

    internal static IImagePreviewBackend? Backend { get; private set; }

    public static bool IsConfigured => Backend is not null;

    /// <summary>Where the library keeps its files: %LOCALAPPDATA%/PmdConverter.Preview.</summary>
    internal static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PmdConverter.Preview");

    /// <summary>True when the host's Plus check says the user owns Plus.</summary>
    internal static bool HasPlus => _hasPlus?.Invoke() == true;

    public static void Configure(IImagePreviewBackend backend, Func<bool> hasPlus)
    {
        Backend = backend;
        _hasPlus = hasPlus;
    }
}

public static class PreviewLog
{
    private static readonly object Gate = new();

    /// <summary>Appends a time-stamped line to %LOCALAPPDATA%/PmdConverter.Preview/preview.log.</summary>
    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(PreviewBootstrap.DataFolder);
                File.AppendAllText(Path.Combine(PreviewBootstrap.DataFolder, "preview.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // A log line that can't be written is dropped; logging never stops the caller.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
