using System;
using System.Collections.Generic;
using System.IO;
using ObviLix.Core.Localization;

namespace ObviLix.Core.Conversion;

/// <summary>Labels shown in the running status line (for example “Converting RAW → JPEG…”).</summary>
public static partial class ConversionActivityLabels
{
    /// <summary>
    /// Case-insensitive, so ".NEF" and ".nef" both match.
    /// </summary>
    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".3fr", ".arw", ".cr2", ".cr3", ".crw", ".dcr", ".dng", ".erf", ".iiq", ".kdc",
        ".mdc", ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw",
        ".rw2", ".sr2", ".srf", ".srw", ".x3f"
    };

    /// <summary>Source label for the first input file.</summary>
    public static string FromPath(string? path)
    {
        // Null, empty or blank paths get the localized generic label.
        if (string.IsNullOrWhiteSpace(path))
            return Strings.Get("activity.file");
        try
        {
            // RAW is checked before content sniffing, so a RAW extension wins even if the file's
            // bytes look like HEIC.
            if (IsCameraRawExtension(path))
                return "RAW";
            // Content sniffing lets a HEIC file with a misleading extension still be labelled
            // HEIC.
            if (SniffIsHeic(path))
                return "HEIC";
            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension))
                return FromExtension(extension);
        }
        catch
        {
            // ignore malformed filenames
        }
        // Reached for extensionless names and for any exception from the checks above.
        return Strings.Get("activity.file");
    }

    /// <summary>Source label from a filename extension (<c>.jpg</c>, <c>jpg</c>, …).</summary>
    public static string FromExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return Strings.Get("activity.file");
        var normalized = extension.Trim();
        // Safe because blank input returned above, so normalized has at least one character.
        if (normalized[0] != '.')
            normalized = "." + normalized;
        if (IsCameraRawExtension(normalized))
            return "RAW";

        return normalized.ToLowerInvariant() switch
        {
            ".tif" or ".tiff" => "TIFF",
            ".jpg" or ".jfif" or ".jpeg" => "JPEG",
            ".png" => "PNG",
            ".gif" => "GIF",
            ".bmp" => "BMP",
            ".webp" => "WebP",
            ".hif" or ".heif" or ".heic" or ".avci" or ".avcs" => "HEIC",
            ".avif" => "AVIF",
            ".psd" => "PSD",
            ".pdf" => "PDF",
            _ => normalized.TrimStart('.').ToUpperInvariant()
        };
    }

    /// <summary>When every input shares one source type, name it; otherwise <see cref="Strings"/> generic label.</summary>
    public static string FromPaths(IReadOnlyList<string> paths)
    {
        // Every path is labelled, which may sniff each file; one differing label gives the generic
        // text.
        if (paths == null || paths.Count == 0)
            return Strings.Get("activity.file");
        var first = FromPath(paths[0]);
        for (var i = 1; i < paths.Count; i++)
        {
            if (!string.Equals(FromPath(paths[i]), first, StringComparison.Ordinal))
                return Strings.Get("activity.file");
        }
        return first;
    }

    public static bool IsCameraRawExtension(string pathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(pathOrExtension))
            return false;
        // A string like "nef" or ".cr2", with no dot after its first character, is taken as an
        // extension; one with a later dot, such as "a.nef", is treated as a path.
        var ext = pathOrExtension.LastIndexOf('.') > 0
            ? Path.GetExtension(pathOrExtension)
            : pathOrExtension.Trim();
        if (string.IsNullOrEmpty(ext))
            return false;
        if (ext[0] != '.')
            ext = "." + ext;
        return RawExtensions.Contains(ext);
    }
}

/// <summary>
/// File-size distribution buckets used by the live chart, conversion stats, and logs.
/// Boundaries are shared by volume (queued vs completed) and remaining work.
/// </summary>
public static class ConversionSizeBuckets
{
    /// <summary>
    /// Ordered smallest to largest for display; it must list every value FromBytes can return.
    /// </summary>
    public static readonly string[] All =
    {
        Under100Kb,
        Under1Mb,
        Under8Mb,
        Under20Mb,
        AtLeast20Mb
    };

    public const string Under100Kb = "<100 KB";
    public const string Under1Mb = "<1 MB";
    public const string Under8Mb = "<8 MB";
    public const string Under20Mb = "<20 MB";
    public const string AtLeast20Mb = "≥20 MB";

    /// <summary>
    /// 20 MiB = 20,971,520 bytes; the last bucket starts here, so FromBytes and callers share one
    /// boundary.
    /// </summary>
    public const long LargeSourceMinBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Lower bounds are inclusive: 102,400 bytes (100 KiB) falls in "&lt;1 MB". Sizes use
    /// 1024-based units although labels say KB/MB; zero or negative sizes fall in "&lt;100 KB".
    /// </summary>
    public static string FromBytes(long bytes)
    {
        if (bytes < 100L * 1024)
            return Under100Kb;
        if (bytes < 1024L * 1024)
            return Under1Mb;
        if (bytes < 8L * 1024 * 1024)
            return Under8Mb;
        if (bytes < LargeSourceMinBytes)
            return Under20Mb;
        return AtLeast20Mb;
    }
}

/// <summary>
/// Rough megapixel buckets for in-memory still images.
/// </summary>
public static class ConversionMegapixelBuckets
{
    /// <summary>
    /// Same members as ChartOrder; both must include Unknown so it gets a slot.
    /// </summary>
    public static readonly string[] All =
    {
        Under8,
        From8To16,
        From16To24,
        AtLeast24,
        Unknown
    };

    /// <summary>Chart/legend/filter order (<see cref="Unknown"/> after the numeric bands).</summary>
    public static readonly string[] ChartOrder =
    {
        Under8,
        From8To16,
        From16To24,
        AtLeast24,
        Unknown
    };

    public const string Under8 = "<8 MP";
    public const string From8To16 = "8–16 MP";
    public const string From16To24 = "16–24 MP";
    public const string AtLeast24 = "24+ MP";
    public const string Unknown = "Unknown";

    public static string FromMegapixels(double megapixels)
    {
        // Zero, negative and NaN-free non-positive values map to Unknown; NaN fails every
        // comparison and lands in "24+ MP".
        if (megapixels <= 0)
            return Unknown;
        if (megapixels < 8)
            return Under8;
        if (megapixels < 16)
            return From8To16;
        if (megapixels < 24)
            return From16To24;
        return AtLeast24;
    }

    public static string FromDimensions(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return Unknown;
        // Multiplying as double avoids int overflow; 4000×3000 = 12,000,000 gives 12 MP, in "8–16
        // MP".
        return FromMegapixels(width * (double)height / 1_000_000.0);
    }
}

/// <summary>Immutable snapshot passed to the conversion charts (files/min, buckets).</summary>
public sealed class ConversionChartSnapshot
{
    /// <summary>
    /// Upper bound on points kept per chart series.
    /// </summary>
    public const int MaxSeriesPoints = 300;

    public double ElapsedSeconds { init; get; }
    public int TotalFiles { init; get; }
    public int CompletedCount { init; get; }
    public int SuccessCount { init; get; }
    public int FailCount { init; get; }
    public int SkipCount { init; get; }
    /// <summary>Format-specific conversion jobs queued (success or failure each count).</summary>
    public int TotalJobs { init; get; }
    public int CompletedJobs { init; get; }
    public int SuccessJobs { init; get; }
    public int FailJobs { init; get; }
    public int SkipJobs { init; get; }
    /// <summary>Number of output formats this run will encode for each selected source.</summary>
    public int FormatCount { init; get; }
    public int ActiveFileFormatsCompleted { init; get; }
    public int ActiveFileFormatsTotal { init; get; }

    /// <summary>Sum of byte sizes for sources not yet completed, or skipped without output.</summary>
    public long RemainingSourceBytes { init; get; }
    public long CompletedSourceBytes { init; get; }
    public long TotalSourceBytes { init; get; }

    /// <summary>Source bytes turned into output per second (same ETA basis as the footer line).</summary>
    public double? LatestBytesPerSecond { init; get; }

    /// <summary>Latest raw rolling-window rate sample (may oscillate).</summary>
    public IReadOnlyList<ConversionChartPoint> RateFilesPerMinute { init; get; }
        = Array.Empty<ConversionChartPoint>();

    /// <summary>Smoothed rate line for readability.</summary>
    public IReadOnlyList<ConversionChartPoint> RateMovingAverage { init; get; }
        = Array.Empty<ConversionChartPoint>();

    /// <summary>Jobs completed in the rolling window at each sample tick.</summary>
    public IReadOnlyList<ConversionChartPoint> FilesCompletedPerWindow { init; get; }
        = Array.Empty<ConversionChartPoint>();

    public IReadOnlyList<ConversionChartPoint> CompletedOverTime { init; get; }
        = Array.Empty<ConversionChartPoint>();

    public IReadOnlyList<ConversionSizeBucketCount> SizeBuckets { init; get; }
        = Array.Empty<ConversionSizeBucketCount>();
    public IReadOnlyList<ConversionSizeBucketCount> RemainingBySize { init; get; }
        = Array.Empty<ConversionSizeBucketCount>();
    public IReadOnlyList<ConversionSizeBucketCount> MegapixelBuckets { init; get; }
        = Array.Empty<ConversionSizeBucketCount>();
    public IReadOnlyList<ConversionSizeBucketCount> RemainingByMegapixels { init; get; }
        = Array.Empty<ConversionSizeBucketCount>();

    public IReadOnlyList<ConversionTypeCount> CompletedByType { init; get; }
        = Array.Empty<ConversionTypeCount>();
    public IReadOnlyList<ConversionTypeCount> RemainingByType { init; get; }
        = Array.Empty<ConversionTypeCount>();
    public IReadOnlyList<ConversionTypeCount> QueuedByType { init; get; }
        = Array.Empty<ConversionTypeCount>();
    public IReadOnlyList<ConversionFormatSizeTotal> FormatSizeTotals { init; get; }
        = Array.Empty<ConversionFormatSizeTotal>();

    /// <summary>Short label beside the chart title (input type mix for this run).</summary>
    public string? InputMixCaption { init; get; }
}

public readonly record struct ConversionChartPoint(double ElapsedSeconds, double Value);

public readonly record struct ConversionSizeBucketCount(string Label, int Queued, int Completed);

public readonly record struct ConversionTypeCount(string Type, int Count);

public readonly record struct ConversionFormatSizeTotal(string Label, long Bytes);
