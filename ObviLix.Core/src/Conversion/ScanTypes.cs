using System.IO;

namespace ObviLix.Core.Conversion;

/// <summary>
/// Produced while enumerating directories before conversion workers start.
/// </summary>
/// <param name="DirectoriesScanned">Directories scanned so far.</param>
/// <param name="FilesFound">Supported HEIC-family files discovered so far.</param>
/// <param name="CurrentDirectory">Directory the scan is inspecting.</param>
public record ScanProgress(
    int DirectoriesScanned,
    int FilesFound,
    string CurrentDirectory);

/// <summary>
/// Collision behaviour when the derived destination already exists.
/// </summary>
public enum ConflictResolution
{
    /// <summary>
    /// Replaces whatever file already sits at the derived destination.
    /// </summary>
    Overwrite,
    /// <summary>Write to a unique filename instead.</summary>
    AutoRename,
    /// <summary>
    /// Leaves the existing destination untouched and does not write this source.
    /// </summary>
    Skip,
}

/// <summary>
/// Destination strategy relative to each source file.
/// </summary>
public enum OutputMode
{
    /// <summary>Write beside the HEIC.</summary>
    InPlaceAlongside,

    /// <summary>Replace the source HEIC with the converted file.</summary>
    InPlaceReplace,

    /// <summary>Recreate relative folder hierarchy under an output root.</summary>
    MirrorStructure,
}

/// <summary>
/// Target format for converted files; Pdf yields a document while the others are image files.
/// </summary>
public enum OutputFormat
{
    Jpg,
    Png,
    Pdf,
    Webp,
}
