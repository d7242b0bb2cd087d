/*
 * Gathers completion events from conversion workers under one lock and turns them into progress
 * snapshots for display. Callers construct it with totals and may register each expected file,
 * which fills the queued size, megapixel and type counts. As work runs, workers report
 * StartFile/CompleteFile or the BeginLibreOfficeChunk/EndLibreOfficeChunk pair, plus per-format
 * job completions. GetProgress reads all counters, advances the sampled rate series and the
 * fixed-window series as a side effect, and builds the status text, activity text and chart
 * snapshot. The static helpers format rates, ETAs and elapsed times without needing an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObviLix.Core.Localization;

namespace ObviLix.Core.Conversion;

/// <summary>Thread-safe coordinator of conversion progress for the UI.</summary>
/// <remarks>
/// Workers report file and job events; <see cref="GetProgress"/> samples the rate charts,
/// closes elapsed fixed-width windows and returns a fully-built <see cref="ConversionChartSnapshot"/>.
/// </remarks>
public class ParallelProgressTracker
{
    /// <summary>
    /// A new rate point is taken once at least this many files have completed since the previous
    /// point, or once ChartSampleMinSeconds have passed, whichever comes first.
    /// </summary>
    internal const int ChartSampleMinFiles = 10;
    internal const double ChartSampleMinSeconds = 10.0;
    /// <summary>
    /// Width of each window in the files-per-window series, and also the step to which the
    /// projected rate-axis end is rounded up.
    /// </summary>
    public const double ChartWindowSeconds = 10.0;
    /// <summary>
    /// Number of trailing rate points averaged together, the current point included.
    /// </summary>
    internal const int RateMovingAverageWindow = 3;

    /// <summary>
    /// Every instance method reads and writes the mutable fields only inside lock(_lock). Methods
    /// whose names end in Unlocked assume the caller already holds it.
    /// </summary>
    private readonly object _lock = new();

    // ---- totals ---------------------------------------------------------------

    private readonly int _totalFiles;
    private readonly long _totalSourceBytes;
    private readonly int _threadCount;
    private readonly int _formatsPerFile;
    private readonly int _totalJobs;
    /// <summary>
    /// _completedCount counts CompleteFile calls whatever their outcome. _completedJobs below
    /// counts format-level jobs, which can be several per file.
    /// </summary>
    private int _completedCount;
    private long _completedSourceBytes;

    private string? _lastCompletedSourcePath;
    private string? _lastCompletedType;
    private string? _lastCompletedFileName;
    /// <summary>
    /// Incremented on each file start and each chunk start, so FormatActivity can pick the most
    /// recently dispatched in-flight entry.
    /// </summary>
    private long _sequence;
    private readonly ThreadStatus[] _threadStatuses;

    private int _successCount;
    private int _failCount;
    private int _skipCount;
    private int _successJobs;
    private int _failJobs;
    private int _skipJobs;
    private int _completedJobs;

    /// <summary>
    /// Active-file progress is a single value shared by all workers, and the latest StartFile or
    /// chunk begin resets it. A total of 100 means percent mode, used for single-format work; any
    /// other total counts formats.
    /// </summary>
    private int _activeFileFormatsCompleted;
    private int _activeFileFormatsTotal;
    private long _activeFileProgressStartedUtcTicks;

    /// <summary>
    /// Baseline from the last appended rate point. The next point's file, byte and time deltas are
    /// measured against these values.
    /// </summary>
    private int _lastSampleCompletedCount;
    private long _lastSampleCompletedBytes;
    private double _lastSampleElapsedSeconds;
    private double _latestBytesPerSecond;
    /// <summary>
    /// _completedCount at the start of the current fixed window. _postWork switches the activity
    /// text to the finishing message.
    /// </summary>
    private int _completedAtWindowStart;
    private bool _postWork;

    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Both maps are keyed by worker index. One worker can hold a chunk and a single file at once,
    /// and its status returns to idle only when neither remains.
    /// </summary>
    private readonly Dictionary<int, InflightWork> _inflightChunks = new();
    private readonly Dictionary<int, InflightWork> _inflightSingles = new();

    // ---- chart series ---------------------------------------------------------

    private readonly List<ConversionChartPoint> _rateSeries = new();
    private readonly List<ConversionChartPoint> _completedSeries = new();
    private readonly List<ConversionChartPoint> _windowRateSeries = new();
    /// <summary>
    /// End time of the current window, in seconds from _startedUtc. It advances by
    /// ChartWindowSeconds each time a window is closed.
    /// </summary>
    private double _nextWindowEndSeconds = ChartWindowSeconds;

    private readonly Dictionary<string, int> _queuedByBucket = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _completedByBucket = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _queuedByMegapixel = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _completedByMegapixel = new(StringComparer.Ordinal);
    /// <summary>
    /// Compared without case, so CompleteFile finds the bucket assigned at registration even when
    /// the path's casing differs.
    /// </summary>
    private readonly Dictionary<string, string> _megapixelBucketByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _queuedByType = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _completedByType = new(StringComparer.Ordinal);
    private readonly List<string> _outputFormatLabels = new();
    private readonly Dictionary<string, long> _bytesByOutputFormat = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Output paths already counted, so the same output reported twice adds its bytes only once.
    /// </summary>
    private readonly HashSet<string> _recordedOutputPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// totalJobs defaults to totalFiles × formatsPerFile, e.g. 20 files and 3 formats give 60 jobs.
    /// Negative byte and job totals become zero, and formatsPerFile is at least 1.
    /// </summary>
    public ParallelProgressTracker(int totalFiles, int threadCount = 4, long totalSourceBytes = 0, int formatsPerFile = 1, int? totalJobs = null)
    {
        _totalFiles = totalFiles;
        _totalSourceBytes = Math.Max(0, totalSourceBytes);
        _threadCount = threadCount;
        _formatsPerFile = Math.Max(1, formatsPerFile);
        _totalJobs = Math.Max(0, totalJobs ?? totalFiles * _formatsPerFile);
        _threadStatuses = new ThreadStatus[threadCount];

        // Seeding every bucket with zero makes each label present in the dictionaries even when no
        // file ever lands in it.
        foreach (var bucket in ConversionSizeBuckets.All)
        {
            _queuedByBucket[bucket] = 0;
            _completedByBucket[bucket] = 0;
        }

        foreach (var bucket in ConversionMegapixelBuckets.All)
        {
            _queuedByMegapixel[bucket] = 0;
            _completedByMegapixel[bucket] = 0;
        }

        // Each slot starts idle and carries its own index.
        for (int i = 0; i < threadCount; i++)
        {
            _threadStatuses[i] = new ThreadStatus
            {
                ThreadIndex = i,
                State = WorkerThreadState.Idle,
                CurrentFile = null
            };
        }
    }

    /// <summary>
    /// Explicit width and height decide the megapixel bucket; otherwise the path is probed. This
    /// happens before the lock is taken, so other reporters are not blocked while the probe runs.
    /// </summary>
    public void RegisterExpected(string sourcePath, long sourceBytes, int width = 0, int height = 0)
    {
        var megapixelBucket = width > 0 && height > 0
            ? ConversionMegapixelBuckets.FromDimensions(width, height)
            : ImageResolutionProbe.MegapixelBucketForPath(sourcePath);

        lock (_lock)
        {
            var resolvedBytes = sourceBytes;
            // A size of zero or less falls back to the file's length on disk. Any exception while
            // reading it leaves the given value, which is then bucketed as passed.
            if (resolvedBytes <= 0 && !string.IsNullOrEmpty(sourcePath))
            {
                try
                {
                    if (System.IO.File.Exists(sourcePath))
                        resolvedBytes = new System.IO.FileInfo(sourcePath).Length;
                }
                catch
                {
                    // Best-effort.
                }
            }

            var bucket = ConversionSizeBuckets.FromBytes(resolvedBytes);
            _queuedByBucket[bucket] = _queuedByBucket.GetValueOrDefault(bucket) + 1;
            var activityType = ConversionActivityLabels.FromPath(sourcePath);
            _queuedByType[activityType] = _queuedByType.GetValueOrDefault(activityType) + 1;
            _queuedByMegapixel[megapixelBucket] = _queuedByMegapixel.GetValueOrDefault(megapixelBucket) + 1;

            // The path-to-bucket mapping lets CompleteFile reuse this bucket without probing
            // again. Registering the same path twice overwrites the mapping but adds to the queued
            // counts both times.
            if (!string.IsNullOrEmpty(sourcePath))
                _megapixelBucketByPath[sourcePath] = megapixelBucket;
        }
    }

    /// <summary>
    /// Until EndPostWork is called, GetProgress shows the finishing message in place of in-flight
    /// activity.
    /// </summary>
    public void BeginPostWork() { lock (_lock) _postWork = true; }
    public void EndPostWork() { lock (_lock) _postWork = false; }

    /// <summary>
    /// Replaces the label list and clears the byte totals and the recorded output paths. Labels are
    /// trimmed, blanks are dropped, and labels that differ only by case are kept once in their
    /// first spelling, e.g. [" PNG", "png", ""] becomes ["PNG"].
    /// </summary>
    public void SetOutputFormats(IEnumerable<string> formatLabels)
    {
        ArgumentNullException.ThrowIfNull(formatLabels);
        lock (_lock)
        {
            _outputFormatLabels.Clear();
            _bytesByOutputFormat.Clear();
            _recordedOutputPaths.Clear();
            foreach (var label in formatLabels)
            {
                if (string.IsNullOrWhiteSpace(label)) continue;
                var trimmed = label.Trim();
                if (_outputFormatLabels.Exists(l => string.Equals(l, trimmed, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _outputFormatLabels.Add(trimmed);
                _bytesByOutputFormat[trimmed] = 0;
            }
        }
    }

    /// <summary>
    /// Non-positive byte counts are ignored. The path check runs before the label lookup, so a path
    /// already counted is never counted again, even under another format label. Labels not set
    /// earlier are appended so they still appear in the chart.
    /// </summary>
    public void RecordFormatOutputBytes(string formatLabel, long bytes, string? outputPath = null)
    {
        if (string.IsNullOrWhiteSpace(formatLabel) || bytes <= 0) return;
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(outputPath) && !_recordedOutputPaths.Add(outputPath))
                return;

            var label = formatLabel.Trim();

            if (!_outputFormatLabels.Exists(l => string.Equals(l, label, StringComparison.OrdinalIgnoreCase)))
                _outputFormatLabels.Add(label);

            // Find returns the stored spelling, so bytes reported as "png" add to an entry
            // registered as "PNG".
            var key = _outputFormatLabels.Find(l => string.Equals(l, label, StringComparison.OrdinalIgnoreCase)) ?? label;
            _bytesByOutputFormat[key] = _bytesByOutputFormat.GetValueOrDefault(key) + bytes;
        }
    }

    /// <summary>
    /// Uses the formats-per-file count given to the constructor.
    /// </summary>
    public void StartFile(int threadIndex, string fileName) => StartFile(threadIndex, fileName, _formatsPerFile);

    /// <summary>
    /// The shared active-file progress resets even when threadIndex is out of range. Only an
    /// in-range index updates the thread status and records the single in-flight entry.
    /// </summary>
    public void StartFile(int threadIndex, string fileName, int formatCount)
    {
        lock (_lock)
        {
            var shortName = string.IsNullOrEmpty(fileName) ? null : System.IO.Path.GetFileName(fileName);
            var activityType = ConversionActivityLabels.FromPath(fileName);
            var inflight = new InflightWork(activityType, shortName, 1, ++_sequence);
            BeginActiveFileProgressUnlocked(formatCount);
            if (threadIndex >= 0 && threadIndex < _threadCount)
            {
                _threadStatuses[threadIndex] = new ThreadStatus
                {
                    ThreadIndex = threadIndex,
                    State = WorkerThreadState.Converting,
                    CurrentFile = fileName
                };
                _inflightSingles[threadIndex] = inflight;
            }
        }
    }

    public void ReportFileFormatProgress(int formatsCompleted, int formatsTotal)
    {
        lock (_lock)
        {
            // In percent mode, any completed format jumps straight to 100. Otherwise the value is
            // capped at 3, e.g. a current 40 with formatsCompleted 0 becomes 3.
            if (formatsTotal <= 1)
            {
                _activeFileFormatsTotal = 100;
                _activeFileFormatsCompleted = formatsCompleted > 0 ? 100 : Math.Min(_activeFileFormatsCompleted, 3);
                return;
            }

            // Multi-format counts are clamped to the total, e.g. 5 of 3 becomes 3 of 3 and −1
            // becomes 0.
            _activeFileFormatsTotal = Math.Max(1, formatsTotal);
            _activeFileFormatsCompleted = Math.Clamp(formatsCompleted, 0, _activeFileFormatsTotal);
        }
    }

    /// <summary>
    /// While single-file conversion is running, nudge the progress bar so the UI does not
    /// look frozen during long decodes or saves (no mid-flight byte counts available).
    /// </summary>
    public void PulseActiveFileProgress(double estimatedSeconds = 8.0)
    {
        lock (_lock)
        {
            // Acts only in percent mode, before completion, and after a start time has been
            // recorded.
            if (_activeFileFormatsTotal <= 0)
                return;
            if (_activeFileFormatsTotal != 100)
                return;
            if (_activeFileFormatsCompleted >= 100)
                return;
            var started = _activeFileProgressStartedUtcTicks;
            if (started <= 0)
                return;

            var elapsed = (DateTime.UtcNow.Ticks - started) / (double)TimeSpan.TicksPerSecond;
            // If the clock has stepped backwards, elapsed time counts as zero.
            if (elapsed < 0)
                elapsed = 0;

            // The value follows 85·(1−e^(−t/τ)) and stays at or below 85, so only a reported
            // completion reaches 100. With τ = 8 and 8 s elapsed, 85·(1−e^−1) ≈ 53.7 rounds to 54.
            // τ is at least 1.5, and progress only ever moves forward.
            var tau = Math.Max(1.5, estimatedSeconds);
            var pulse = (int)Math.Round(85 * (1 - Math.Exp(-elapsed / tau)));
            pulse = Math.Clamp(pulse, 3, 85);
            if (pulse > _activeFileFormatsCompleted)
                _activeFileFormatsCompleted = pulse;
        }
    }

    /// <summary>
    /// Shared by StartFile and chunk begin. Single-format work starts at 3 of 100, the same floor
    /// the pulse clamps to; multi-format work starts at 0 of N. The start time feeds
    /// PulseActiveFileProgress.
    /// </summary>
    private void BeginActiveFileProgressUnlocked(int formatCount)
    {
        if (formatCount <= 1)
        {
            _activeFileFormatsTotal = 100;
            _activeFileFormatsCompleted = 3;
        }
        else
        {
            _activeFileFormatsTotal = Math.Max(1, formatCount);
            _activeFileFormatsCompleted = 0;
        }
        _activeFileProgressStartedUtcTicks = DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// Lets callers report per-format outcomes as they happen. They should then pass
    /// jobsAlreadyReported: true to CompleteFile so the file's jobs are not counted twice.
    /// </summary>
    public void CompleteJobs(int count, ConversionProgressOutcome outcome)
    {
        if (count <= 0)
            return;
        lock (_lock) CompleteJobsUnlocked(count, outcome);
    }

    /// <summary>
    /// Records the chunk under workerId, labelled by the first file's name and the combined type of
    /// all paths, replacing any earlier chunk for that id. Active progress switches to percent
    /// mode.
    /// </summary>
    public void BeginLibreOfficeChunk(int workerId, IReadOnlyList<string> sourcePaths)
    {
        if (sourcePaths == null || sourcePaths.Count == 0)
            return;
        lock (_lock)
        {
            var activityType = ConversionActivityLabels.FromPaths(sourcePaths);
            var lead = System.IO.Path.GetFileName(sourcePaths[0]);
            var inflight = new InflightWork(activityType, lead, sourcePaths.Count, ++_sequence);
            _inflightChunks[workerId] = inflight;
            BeginActiveFileProgressUnlocked(1);
            if (workerId >= 0 && workerId < _threadCount)
            {
                _threadStatuses[workerId] = new ThreadStatus
                {
                    ThreadIndex = workerId,
                    State = WorkerThreadState.Converting,
                    CurrentFile = sourcePaths[0]
                };
            }
        }
    }

    /// <summary>
    /// Changes no counters and leaves active progress as it is; completions arrive separately
    /// through CompleteFile. The status returns to idle only if no single file is still in flight
    /// on that worker.
    /// </summary>
    public void EndLibreOfficeChunk(int workerId)
    {
        lock (_lock)
        {
            _inflightChunks.Remove(workerId);
            if (workerId >= 0 && workerId < _threadCount && !_inflightSingles.ContainsKey(workerId))
            {
                _threadStatuses[workerId] = new ThreadStatus
                {
                    ThreadIndex = workerId,
                    State = WorkerThreadState.Idle,
                    CurrentFile = null
                };
            }
        }
    }

    /// <summary>Most recently dispatched activity for the status line (never empty).</summary>
    public static string FormatActivity(
        IEnumerable<InflightWork> inflight,
        string? lastCompletedType = null,
        string? lastCompletedFileName = null)
    {
        // An IList is used as is; any other sequence is copied to a list first.
        var list = inflight as IList<InflightWork> ?? inflight.ToList();
        if (list.Count > 0)
        {
            // Picks the highest sequence; on a tie, the earlier entry in the list wins. With three
            // entries in flight, the text shows the newest one plus "2 more".
            var newest = list[0];
            foreach (var w in list)
            {
                if (w.Sequence > newest.Sequence)
                    newest = w;
            }

            var first = FormatOne(newest);
            var extra = list.Count - 1;
            return extra > 0
                ? Strings.Format("activity.plusMore", first, extra)
                : first;
        }

        // With nothing in flight, the text falls back to the last completed file's type and name,
        // then to the type alone.
        if (!string.IsNullOrEmpty(lastCompletedType) && !string.IsNullOrEmpty(lastCompletedFileName))
            return Strings.Format("activity.convertingFile", lastCompletedType, lastCompletedFileName);
        if (!string.IsNullOrEmpty(lastCompletedType))
            return Strings.Format("activity.convertingType", lastCompletedType);

        return Strings.Get("activity.converting");
    }

    public static string FormatOne(InflightWork work)
    {
        // Both branches without a file name produce the same type-only text; only a non-empty file
        // name adds the name.
        if (work.FileCount > 1 && string.IsNullOrEmpty(work.FileName))
            return Strings.Format("activity.convertingType", work.FriendlyType);

        return string.IsNullOrEmpty(work.FileName)
            ? Strings.Format("activity.convertingType", work.FriendlyType)
            : Strings.Format("activity.convertingFile", work.FriendlyType, work.FileName);
    }

    /// <summary>
    /// Sequence orders entries by dispatch time. FileCount is the number of paths in a chunk, or 1
    /// for a single file.
    /// </summary>
    public readonly record struct InflightWork(string FriendlyType, string? FileName, int FileCount, long Sequence);

    /// <summary>Marks one source file fully done (all requested formats).</summary>
    public void CompleteFile(
        int threadIndex,
        string? completedSourcePath = null,
        long sourceBytes = 0,
        ConversionProgressOutcome outcome = ConversionProgressOutcome.Success,
        bool jobsAlreadyReported = false)
    {
        lock (_lock)
        {
            // File-level outcome counters come first. The file's jobs are then added unless the
            // caller already reported them through CompleteJobs.
            _completedCount++;
            switch (outcome)
            {
                case ConversionProgressOutcome.Success:
                    _successCount++;
                    break;
                case ConversionProgressOutcome.Failed:
                    _failCount++;
                    break;
                case ConversionProgressOutcome.Skipped:
                    _skipCount++;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null);
            }
            if (!jobsAlreadyReported)
                CompleteJobsUnlocked(_formatsPerFile, outcome);
            // The active bar is filled to its total, whether in percent or format mode.
            if (_activeFileFormatsTotal > 0)
                _activeFileFormatsCompleted = _activeFileFormatsTotal;

            // Uses the same size fallback as RegisterExpected. If the resolved size differs from
            // the registered one, the file can complete in a different size bucket than it was
            // queued in; the remaining counts clamp at zero.
            var resolvedBytes = sourceBytes;
            if (resolvedBytes <= 0 && !string.IsNullOrEmpty(completedSourcePath))
            {
                try
                {
                    if (System.IO.File.Exists(completedSourcePath))
                        resolvedBytes = new System.IO.FileInfo(completedSourcePath).Length;
                }
                catch
                {
                    // Best-effort.
                }
            }

            if (resolvedBytes > 0)
                _completedSourceBytes += resolvedBytes;

            var bucket = ConversionSizeBuckets.FromBytes(resolvedBytes);
            _completedByBucket[bucket] = _completedByBucket.GetValueOrDefault(bucket) + 1;

            // Reuses the bucket remembered at registration, probes the path if none was
            // remembered, and counts the file as Unknown when no path is given.
            var megapixelBucket = ConversionMegapixelBuckets.Unknown;
            if (!string.IsNullOrEmpty(completedSourcePath)
                && _megapixelBucketByPath.TryGetValue(completedSourcePath, out var queuedBucket))
            {
                megapixelBucket = queuedBucket;
            }
            else if (!string.IsNullOrEmpty(completedSourcePath))
            {
                megapixelBucket = ImageResolutionProbe.MegapixelBucketForPath(completedSourcePath);
            }
            _completedByMegapixel[megapixelBucket] = _completedByMegapixel.GetValueOrDefault(megapixelBucket) + 1;

            // These values feed FormatActivity's fallback when nothing is in flight. The type is
            // counted only when it is non-empty.
            if (!string.IsNullOrEmpty(completedSourcePath))
            {
                _lastCompletedSourcePath = completedSourcePath;
                _lastCompletedType = ConversionActivityLabels.FromPath(completedSourcePath);
                _lastCompletedFileName = System.IO.Path.GetFileName(completedSourcePath);
                if (!string.IsNullOrEmpty(_lastCompletedType))
                {
                    _completedByType[_lastCompletedType] =
                        _completedByType.GetValueOrDefault(_lastCompletedType) + 1;
                }
            }

            // Removes the single in-flight entry for that worker. The thread goes idle unless a
            // chunk is still open on it.
            if (threadIndex >= 0 && threadIndex < _threadCount)
            {
                _inflightSingles.Remove(threadIndex);
                if (!_inflightChunks.ContainsKey(threadIndex))
                {
                    _threadStatuses[threadIndex] = new ThreadStatus
                    {
                        ThreadIndex = threadIndex,
                        State = WorkerThreadState.Idle,
                        CurrentFile = null
                    };
                }
            }
        }
    }

    private void CompleteJobsUnlocked(int count, ConversionProgressOutcome outcome)
    {
        if (count <= 0)
            return;

        // With a known job total, count is clamped so _completedJobs never exceeds it, e.g. total
        // 60, completed 58, count 3 adds 2, and later calls add nothing. With a total of 0 there
        // is no clamp.
        if (_totalJobs > 0)
        {
            var remainingJobs = Math.Max(0, _totalJobs - _completedJobs);
            if (remainingJobs <= 0)
                return;
            count = Math.Min(count, remainingJobs);
        }

        _completedJobs += count;
        switch (outcome)
        {
            case ConversionProgressOutcome.Success:
                _successJobs += count;
                break;
            case ConversionProgressOutcome.Failed:
                _failJobs += count;
                break;
            case ConversionProgressOutcome.Skipped:
                _skipJobs += count;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null);
        }
    }

    public ParallelConversionProgress GetProgress()
    {
        lock (_lock)
        {
            // Without a job total, percent is based on files. The result is truncated, e.g. 59 of
            // 60 gives 98.33, shown as 98.
            var jobDenom = _totalJobs > 0 ? _totalJobs : _totalFiles;
            var jobNumerator = _totalJobs > 0 ? _completedJobs : _completedCount;
            if (jobDenom > 0)
                jobNumerator = Math.Min(jobNumerator, jobDenom);

            var percent = jobDenom > 0
                ? Math.Min(100, (int)((jobNumerator / (double)jobDenom) * 100))
                : 0;

            var elapsed = DateTime.UtcNow - _startedUtc;

            // Chart points are only sampled here, so they appear only as often as GetProgress is
            // polled. Both sampling calls must run before BuildChartSnapshotUnlocked so the
            // snapshot includes the new points.
            SampleChartsUnlocked(elapsed);
            SampleWindowRateUnlocked(elapsed);

            var rateEta = BuildRateEta(
                _completedCount,
                _totalFiles,
                _completedSourceBytes,
                _totalSourceBytes,
                elapsed);

            var activity = _postWork
                ? Strings.Get("activity.finishing")
                : FormatActivity(
                    CollectInflightUnlocked(),
                    _lastCompletedType,
                    _lastCompletedFileName);

            // Multi-format runs show job counts with thousands separators; single-format runs show
            // file counts. The rate and ETA are appended when they can be computed.
            var statusMessage = _formatsPerFile > 1
                ? $"{jobNumerator:N0} of {jobDenom:N0} file conversions ({percent}%)"
                : $"{_completedCount} of {_totalFiles} ({percent}%)";
            if (!string.IsNullOrEmpty(rateEta))
                statusMessage += " · " + rateEta;

            return new ParallelConversionProgress
            {
                CompletedCount = _completedCount,
                TotalFiles = _totalFiles,
                PercentComplete = percent,
                CompletedJobs = jobNumerator,
                TotalJobs = jobDenom,
                FormatCount = _formatsPerFile,
                ActiveFileFormatsCompleted = _activeFileFormatsCompleted,
                ActiveFileFormatsTotal = _activeFileFormatsTotal,
                ThreadStatuses = _threadStatuses.ToArray(),
                StatusMessage = statusMessage,
                ActivityMessage = activity,
                LastCompletedSourcePath = _lastCompletedSourcePath,
                Charts = BuildChartSnapshotUnlocked(elapsed.TotalSeconds),
            };
        }
    }

    /// <summary>
    /// Appends a files/min rate point and a completed-count point once enough files have
    /// finished or enough time has passed since the previous sample.
    /// </summary>
    private void SampleChartsUnlocked(TimeSpan elapsed)
    {
        var elapsedSeconds = elapsed.TotalSeconds;
        // No point is taken before 0.25 s, and the first point needs 0.5 s. Later points need
        // ChartSampleMinFiles more files or ChartSampleMinSeconds more time since the previous
        // point.
        if (elapsedSeconds < 0.25)
            return;

        var filesDelta = _completedCount - _lastSampleCompletedCount;
        var secondsDelta = elapsedSeconds - _lastSampleElapsedSeconds;
        var isFirstPoint = _rateSeries.Count == 0;
        if (isFirstPoint)
        {
            if (elapsedSeconds < 0.5)
                return;
        }
        else if (filesDelta < ChartSampleMinFiles && secondsDelta < ChartSampleMinSeconds)
        {
            return;
        }

        // The first point measures from the start, later points from the previous point, e.g. 12
        // files in 6 s gives 12 / 6 × 60 = 120 files/min. A floor of 1 ms prevents division by
        // zero.
        var width = Math.Max(0.001, isFirstPoint ? elapsedSeconds : secondsDelta);
        var rate = (isFirstPoint ? _completedCount : filesDelta) / width * 60.0;
        var bytesDelta = isFirstPoint ? _completedSourceBytes : _completedSourceBytes - _lastSampleCompletedBytes;
        // Bytes per second covers the same interval as the files-per-minute rate.
        _latestBytesPerSecond = bytesDelta / width;

        AppendCapped(_rateSeries, new ConversionChartPoint(elapsedSeconds, rate));
        AppendCapped(_completedSeries, new ConversionChartPoint(elapsedSeconds, _completedCount));

        // The baseline moves only when a point is appended, so deltas accumulate across polls that
        // were skipped.
        _lastSampleElapsedSeconds = elapsedSeconds;
        _lastSampleCompletedCount = _completedCount;
        _lastSampleCompletedBytes = _completedSourceBytes;
    }

    /// <summary>
    /// Closes every fixed-width window that has ended, recording how many files completed in it,
    /// and records the partial last window once all files are done.
    /// </summary>
    private void SampleWindowRateUnlocked(TimeSpan elapsed)
    {
        var elapsedSeconds = elapsed.TotalSeconds;
        // Closes every window that ended since the last call. If the previous call came at 5 s and
        // this one at 32 s, windows ending at 10, 20 and 30 are closed: the first gets all
        // completions since the window start, and the next two get 0 because the start count has
        // already caught up.
        while (elapsedSeconds >= _nextWindowEndSeconds)
        {
            var completedInWindow = Math.Max(0, _completedCount - _completedAtWindowStart);
            AppendCapped(_windowRateSeries, new ConversionChartPoint(_nextWindowEndSeconds, completedInWindow));
            _completedAtWindowStart = _completedCount;
            _nextWindowEndSeconds += ChartWindowSeconds;
        }

        // Once every file is done, a partial point is added at the current time holding the last
        // window's count. Resetting the start count keeps this from repeating unless more files
        // complete.
        if (_totalFiles > 0
            && _completedCount >= _totalFiles
            && elapsedSeconds > 0
            && _completedCount > _completedAtWindowStart)
        {
            AppendCapped(_windowRateSeries, new ConversionChartPoint(elapsedSeconds, _completedCount - _completedAtWindowStart));
            _completedAtWindowStart = _completedCount;
        }
    }

    /// <summary>
    /// Upper bound of the elapsed-time axis for the rate chart: at least one chart window and the
    /// latest sample, extended to the projected end of the run rounded up to a whole window.
    /// </summary>
    public static double ProjectRateAxisMaxSeconds(
        int totalFiles,
        int completedCount,
        double elapsedSeconds,
        double lastSampleSeconds)
    {
        // Example: 100 files, 30 done, 50 s elapsed gives a projected end of 166.67 s, rounded up
        // to 170. With nothing done or no time elapsed, the axis covers only the data and at least
        // one window.
        var dataUpper = Math.Max(Math.Max(lastSampleSeconds, elapsedSeconds), ChartWindowSeconds);
        if (totalFiles <= 0 || completedCount <= 0 || elapsedSeconds <= 0)
            return dataUpper;

        var projectedEnd = elapsedSeconds * totalFiles / completedCount;
        var roundedEnd = Math.Max(ChartWindowSeconds, Math.Ceiling(projectedEnd / ChartWindowSeconds) * ChartWindowSeconds);
        return Math.Max(dataUpper, roundedEnd);
    }

    /// <summary>
    /// Internal wrappers like this one expose private helpers to tests without changing them.
    /// </summary>
    internal static double ProjectRateAxisMaxSecondsForTests(
        int totalFiles,
        int completedCount,
        double elapsedSeconds,
        double lastSampleSeconds)
        => ProjectRateAxisMaxSeconds(totalFiles, completedCount, elapsedSeconds, lastSampleSeconds);

    /// <summary>
    /// Drops the oldest points from the front, so each series holds at most MaxSeriesPoints.
    /// </summary>
    private static void AppendCapped(List<ConversionChartPoint> series, ConversionChartPoint point)
    {
        series.Add(point);
        var excess = series.Count - ConversionChartSnapshot.MaxSeriesPoints;
        if (excess > 0)
            series.RemoveRange(0, excess);
    }

    internal static void AppendCappedForTests(List<ConversionChartPoint> series, ConversionChartPoint point)
        => AppendCapped(series, point);

    internal static ConversionChartPoint[] MovingAverageForTests(IReadOnlyList<ConversionChartPoint> series, int window)
        => MovingAverage(series, window);

    /// <summary>
    /// Trailing average over points max(0, i−window+1) to i, so early points average fewer values.
    /// Values 60, 90, 120, 30 with window 3 give 60, 75, 90, 80. An empty series or a window below
    /// 1 gives an empty array.
    /// </summary>
    private static ConversionChartPoint[] MovingAverage(IReadOnlyList<ConversionChartPoint> series, int window)
    {
        if (series.Count == 0 || window < 1)
            return Array.Empty<ConversionChartPoint>();
        var averaged = new ConversionChartPoint[series.Count];
        for (var i = 0; i < series.Count; i++)
        {
            var first = Math.Max(0, i - window + 1);
            var sum = 0.0;
            var count = 0;
            for (var j = first; j <= i; j++)
            {
                sum += series[j].Value;
                count++;
            }
            averaged[i] = new ConversionChartPoint(series[i].ElapsedSeconds, sum / count);
        }
        return averaged;
    }

    /// <summary>
    /// Takes the lock just as GetProgress does before sampling.
    /// </summary>
    internal void SampleWindowRateForTests(TimeSpan elapsed)
    {
        lock (_lock)
            SampleWindowRateUnlocked(elapsed);
    }

    internal ConversionChartSnapshot BuildChartSnapshotForTests(double elapsedSeconds)
    {
        lock (_lock)
            return BuildChartSnapshotUnlocked(elapsedSeconds);
    }

    private ConversionChartSnapshot BuildChartSnapshotUnlocked(double elapsedSeconds)
    {
        // Size buckets follow ConversionSizeBuckets.All order, megapixel buckets follow
        // ChartOrder, and remaining counts clamp at zero.
        var sizeBuckets = new List<ConversionSizeBucketCount>(ConversionSizeBuckets.All.Length);
        foreach (var bucket in ConversionSizeBuckets.All)
        {
            sizeBuckets.Add(new ConversionSizeBucketCount(
                bucket,
                _queuedByBucket.GetValueOrDefault(bucket),
                _completedByBucket.GetValueOrDefault(bucket)));
        }

        var megapixelBuckets = BucketCounts(
            ConversionMegapixelBuckets.ChartOrder,
            _queuedByMegapixel,
            _completedByMegapixel);

        var remainingBySize = RemainingCounts(ConversionSizeBuckets.All, _queuedByBucket, _completedByBucket);
        var remainingByMegapixels = RemainingCounts(
            ConversionMegapixelBuckets.ChartOrder,
            _queuedByMegapixel,
            _completedByMegapixel);

        // Type lists are sorted by count, largest first, then by name ignoring case, giving a
        // stable order between polls.
        var completedByTypeCounts = _completedByType
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new ConversionTypeCount(kv.Key, kv.Value))
            .ToList();

        // Only types that were queued are considered, and types with nothing left are left out. A
        // type that completed without being registered therefore never appears here.
        var remainingByTypeCounts = new List<ConversionTypeCount>();
        foreach (var queued in _queuedByType)
        {
            var remaining = queued.Value - _completedByType.GetValueOrDefault(queued.Key);
            if (remaining > 0)
                remainingByTypeCounts.Add(new ConversionTypeCount(queued.Key, remaining));
        }
        remainingByTypeCounts.Sort((a, b) =>
        {
            var byCount = b.Count.CompareTo(a.Count);
            return byCount != 0 ? byCount : string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase);
        });

        var queuedByTypeCounts = _queuedByType
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new ConversionTypeCount(kv.Key, kv.Value))
            .ToList();

        // The first entry, labelled Original, holds the total source bytes. Each output format
        // follows in registration order.
        var formatSizeTotals = new List<ConversionFormatSizeTotal>(_outputFormatLabels.Count + 1)
        {
            new("Original", _totalSourceBytes),
        };
        foreach (var label in _outputFormatLabels)
        {
            formatSizeTotals.Add(new ConversionFormatSizeTotal(
                label,
                _bytesByOutputFormat.GetValueOrDefault(label)));
        }

        return new ConversionChartSnapshot
        {
            RateFilesPerMinute = _rateSeries.ToArray(),
            RateMovingAverage = MovingAverage(_rateSeries, RateMovingAverageWindow),
            FilesCompletedPerWindow = _windowRateSeries.ToArray(),
            CompletedOverTime = _completedSeries.ToArray(),
            SizeBuckets = sizeBuckets,
            RemainingBySize = remainingBySize,
            MegapixelBuckets = megapixelBuckets,
            RemainingByMegapixels = remainingByMegapixels,
            CompletedByType = completedByTypeCounts,
            RemainingByType = remainingByTypeCounts,
            QueuedByType = queuedByTypeCounts,
            InputMixCaption = BuildInputMixCaption(queuedByTypeCounts),
            TotalFiles = _totalFiles,
            CompletedCount = _completedCount,
            SuccessCount = _successCount,
            FailCount = _failCount,
            SkipCount = _skipCount,
            TotalJobs = _totalJobs > 0 ? _totalJobs : _totalFiles,
            CompletedJobs = _totalJobs > 0 ? _completedJobs : _completedCount,
            SuccessJobs = _totalJobs > 0 ? _successJobs : _successCount,
            FailJobs = _totalJobs > 0 ? _failJobs : _failCount,
            SkipJobs = _totalJobs > 0 ? _skipJobs : _skipCount,
            FormatCount = _formatsPerFile,
            ActiveFileFormatsCompleted = _activeFileFormatsCompleted,
            ActiveFileFormatsTotal = _activeFileFormatsTotal,
            RemainingSourceBytes = Math.Max(0, _totalSourceBytes - _completedSourceBytes),
            CompletedSourceBytes = _completedSourceBytes,
            TotalSourceBytes = _totalSourceBytes,
            ElapsedSeconds = elapsedSeconds,
            LatestBytesPerSecond = _rateSeries.Count > 0
                ? _latestBytesPerSecond
                : (double?)null,
            FormatSizeTotals = formatSizeTotals,
        };
    }

    /// <summary>
    /// Clears all in-flight work and marks every slot completed. Counters and chart series are left
    /// as they are.
    /// </summary>
    public void MarkAllCompleted()
    {
        lock (_lock)
        {
            _inflightChunks.Clear();
            _inflightSingles.Clear();
            for (int i = 0; i < _threadCount; i++)
            {
                _threadStatuses[i] = new ThreadStatus
                {
                    ThreadIndex = i,
                    State = WorkerThreadState.Completed,
                    CurrentFile = null
                };
            }
        }
    }

    /// <summary>
    /// Builds queued/completed pairs in label order; labels missing from either dictionary read as
    /// 0.
    /// </summary>
    private static List<ConversionSizeBucketCount> BucketCounts(
        IReadOnlyList<string> labels,
        Dictionary<string, int> queued,
        Dictionary<string, int> completed)
    {
        var result = new List<ConversionSizeBucketCount>(labels.Count);
        foreach (var label in labels)
        {
            result.Add(new ConversionSizeBucketCount(
                label,
                queued.GetValueOrDefault(label),
                completed.GetValueOrDefault(label)));
        }

        return result;
    }

    /// <summary>
    /// The remaining count goes in the queued slot, and the completed slot is 0.
    /// </summary>
    private static List<ConversionSizeBucketCount> RemainingCounts(
        IReadOnlyList<string> labels,
        Dictionary<string, int> queued,
        Dictionary<string, int> completed)
    {
        var result = new List<ConversionSizeBucketCount>(labels.Count);
        foreach (var label in labels)
        {
            var remaining = Math.Max(0, queued.GetValueOrDefault(label) - completed.GetValueOrDefault(label));
            result.Add(new ConversionSizeBucketCount(label, remaining, 0));
        }

        return result;
    }

    /// <summary>
    /// A caption appears only when at least two input types are queued, listing them in the sorted
    /// order passed in.
    /// </summary>
    private static string? BuildInputMixCaption(IReadOnlyList<ConversionTypeCount> queuedTypes)
    {
        if (queuedTypes.Count < 2)
            return null;
        return Strings.Format("charts.mixedInputs", string.Join(", ", queuedTypes.Select(t => t.Type)));
    }

    /// <summary>
    /// Chunks come first, then singles; FormatActivity chooses by sequence, so this order does not
    /// decide which entry is shown.
    /// </summary>
    private List<InflightWork> CollectInflightUnlocked()
    {
        var list = new List<InflightWork>(_inflightChunks.Count + _inflightSingles.Count);
        list.AddRange(_inflightChunks.Values);
        list.AddRange(_inflightSingles.Values);
        return list;
    }

    /// <summary>Rate text (per second or per minute) followed by the ETA when one can be estimated.</summary>
    public static string BuildRateEta(int completedFiles, int totalFiles, long completedBytes, long totalBytes, TimeSpan elapsed)
    {
        // Returns an empty string until at least one file has completed and a full second has
        // elapsed.
        if (completedFiles <= 0 || elapsed.TotalSeconds < 1)
            return "";

        var filesPerSecond = completedFiles / elapsed.TotalSeconds;
        if (filesPerSecond <= 0)
            return "";

        // At 1 file/s or more the rate is shown per second; below that, per minute, e.g. 45 files
        // in 90 s is 0.5/s, shown as "30.0/min".
        var rate = filesPerSecond >= 1
            ? $"{filesPerSecond:0.0}/s"
            : $"{filesPerSecond * 60:0.0}/min";

        var eta = EstimateEtaSeconds(completedFiles, totalFiles, completedBytes, totalBytes, elapsed);
        return eta.HasValue
            ? rate + " · " + FormatEta(eta.Value)
            : rate;
    }

    /// <summary>Remaining seconds, from byte throughput when sizes are known, otherwise from file throughput.</summary>
    public static double? EstimateEtaSeconds(int completedFiles, int totalFiles, long completedBytes, long totalBytes, TimeSpan elapsed)
    {
        // Returns 0 once no files remain.
        if (completedFiles <= 0 || elapsed.TotalSeconds < 1)
            return null;

        var remainingFiles = Math.Max(0, totalFiles - completedFiles);
        if (remainingFiles <= 0)
            return 0;

        var remainingBytes = totalBytes > 0 ? Math.Max(0L, totalBytes - completedBytes) : 0L;
        // Byte-based estimate: 200 MB of 1000 MB done in 100 s gives 2 MB/s and 800 / 2 = 400 s.
        // If sizes are unknown or no bytes remain while files do, the file rate is used instead:
        // 10 of 40 done in 50 s gives 0.2/s and 30 / 0.2 = 150 s.
        if (totalBytes > 0 && completedBytes > 0 && remainingBytes > 0)
        {
            var bytesPerSecond = completedBytes / elapsed.TotalSeconds;
            if (bytesPerSecond <= 0)
                return null;
            return remainingBytes / bytesPerSecond;
        }

        var filesPerSecond = completedFiles / elapsed.TotalSeconds;
        if (filesPerSecond <= 0)
            return null;
        return remainingFiles / filesPerSecond;
    }

    /// <summary>
    /// Under a minute shows whole seconds, under an hour shows whole minutes (400 s gives "ETA
    /// 7m"), and longer shows hours to one decimal (5400 s gives "ETA 1.5h").
    /// </summary>
    public static string FormatEta(double etaSeconds)
    {
        if (etaSeconds < 60)
            return $"ETA {etaSeconds:0}s";
        if (etaSeconds < 3600)
            return $"ETA {etaSeconds / 60:0}m";
        return $"ETA {etaSeconds / 3600:0.0}h";
    }

    /// <summary>
    /// Under a minute shows seconds, under an hour shows m:ss (125 gives "2:05"), and longer shows
    /// h:mm:ss (3725 gives "1:02:05").
    /// </summary>
    public static string FormatElapsed(double elapsedSeconds)
    {
        if (elapsedSeconds < 60)
            return $"{elapsedSeconds:0}s";
        if (elapsedSeconds < 3600)
            return $"{Math.Floor(elapsedSeconds / 60):0}:{Math.Floor(elapsedSeconds % 60):00}";
        return $"{Math.Floor(elapsedSeconds / 3600):0}:{Math.Floor(elapsedSeconds % 3600 / 60):00}:{Math.Floor(elapsedSeconds % 60):00}";
    }
}
