namespace ObviLix.Core.Conversion;

/// <summary>
/// Progress reporting data for parallel conversion.
/// </summary>
public class ParallelConversionProgress
{
    /// <summary>
    /// Number of source images fully finished (all selected formats done, or failed/skipped completely).
    /// </summary>
    public int CompletedCount { get; init; }

    /// <summary>Total images in the batch.</summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// <c>CompletedCount / TotalFiles</c> only — image-level progress, not format-level.
    /// Do not use for a bar that must move when converting each image to multiple formats.
    /// </summary>
    public int PercentComplete { get; init; }

    /// <summary>
    /// Format jobs finished so far: sum over images of <c>(selected format count − failed/skipped formats)</c>.
    /// Denominator is <see cref="TotalJobs"/>.
    /// </summary>
    public int CompletedJobs { get; init; }

    /// <summary>Total format jobs = TotalFiles × number of selected output formats.</summary>
    public int TotalJobs { get; init; }

    /// <summary>Number of selected output formats.</summary>
    public int FormatCount { get; init; }

    /// <summary>Progress for the active image only: splits across selected formats (e.g. 3/4 before finishing a triple-format file).</summary>
    public int ActiveFileFormatsCompleted { get; init; }

    /// <summary>Number of format conversions for the active image. Use with <see cref="ActiveFileFormatsCompleted"/>.</summary>
    public int ActiveFileFormatsTotal { get; init; }

    /// <summary>UI detail when jobs finish out of order — source path of the file that just completed.</summary>
    public string LastCompletedSourcePath { get; init; }

    /// <summary>
    /// Per-file activity text for the main list.
    /// </summary>
    public string ActivityMessage { get; init; } = "";

    /// <summary>Chart counters: completed output files per format and HEIC MP buckets.</summary>
    public ConversionChartSnapshot Charts { get; init; }

    /// <summary>
    /// Defaults to empty rather than null so UI bindings can enumerate it without checks.
    /// </summary>
    public ThreadStatus[] ThreadStatuses { get; init; } = Array.Empty<ThreadStatus>();
    public string StatusMessage { get; init; } = "";
}

/// <summary>
/// One entry per worker slot; CurrentFile is null when the worker has no file.
/// </summary>
public class ThreadStatus
{
    public int ThreadIndex { get; init; }

    public WorkerThreadState State { get; init; }

    public string? CurrentFile { get; init; }
}
