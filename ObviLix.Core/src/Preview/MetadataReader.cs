using ObviLix.Core.Conversion;

namespace ObviLix.Core.Preview;

public static class MetadataReader
{
    /// <summary>True for the HEIC extensions the scanner lists, in any letter case.</summary>
    public static bool IsSupportedFile(string path) => DirectoryScanner.IsHeicFile(path);
}
