/*
 * Turns progress reports from a run that converts the same files into several output formats, one
 * format pass at a time, into running totals for the whole run. The caller calls BeginPass with
 * each format's index, sends each report from that pass through Map, and calls EndPass with the
 * pass's final report. Map adds the job counts of earlier formats and the success, fail and skip
 * totals from earlier passes to the current pass's own counts. Type, size-bucket and megapixel
 * series are held per pass and folded into prior totals at each pass boundary, so chart rows keep
 * growing across passes. Output bytes per format are kept as the largest value reported for each
 * label.
 */
using ObviLix.Core.Conversion;

namespace ObviLix.App.Views;

/// <summary>
/// Maps per-pass <see cref="ParallelConversionProgress"/> (0..N for that format) into a cumulative queue total
/// for multi-select runs (e.g. 3,110 files × 4 formats = 12,440 jobs).
/// </summary>
internal sealed class MultiFormatProgressMapper
{
    private readonly int _fileCount;
    private readonly int _formatCount;
    private readonly long _totalSourceBytes;
    /// <summary>
    /// Set only when the caller passes a positive job count; TotalJobs then uses it instead of
    /// files times formats.
    /// </summary>
    private readonly int? _totalJobsOverride;
    /// <summary>
    /// Jobs each format pass contributes, indexed by format position; BeginPass sums the entries
    /// before the current index to get the offset of jobs already completed.
    /// </summary>
    private readonly int[] _compatibleJobsPerFormat;
    private readonly string[] _formatLabels;
    /// <summary>
    /// Case-insensitive map from format label to the largest output byte total reported so far,
    /// seeded with zero for each configured label.
    /// </summary>
    private readonly Dictionary<string, long> _bytesByFormat = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each prior/pass pair splits counts from finished passes (prior) from the latest snapshot of
    /// the current pass (pass); FoldPassChartsIntoPrior adds pass into prior and clears it.
    /// </summary>
    private readonly Dictionary<string, int> _priorCompletedByType = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passCompletedByType = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _priorSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeQueued = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _priorMegapixelCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passMegapixelCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passMegapixelQueued = new(StringComparer.Ordinal);
    private int _formatIndex;
    /// <summary>
    /// Set by BeginPass; the success, fail and skip totals below grow only in EndPass.
    /// </summary>
    private int _priorCompletedJobs;
    private int _priorSuccessJobs;
    private int _priorFailJobs;
    private int _priorSkipJobs;

    public MultiFormatProgressMapper(
        int fileCount,
        IReadOnlyList<string> formatLabels,
        long totalSourceBytes,
        int? totalJobs = null,
        IReadOnlyList<int>? compatibleJobsPerFormat = null)
    {
        _fileCount = Math.Max(0, fileCount);
        // Blank labels are dropped; _formatCount stays at least 1 even with no labels, so the
        // upper bound passed to Math.Clamp in BeginPass is never negative, which would throw.
        _formatLabels = formatLabels.Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        _formatCount = Math.Max(1, _formatLabels.Length);
        _totalSourceBytes = Math.Max(0, totalSourceBytes);
        _totalJobsOverride = totalJobs is > 0 ? totalJobs.Value : null;
        // Without caller values every format counts all files, e.g. 3,110 files and 4 formats
        // gives [3110, 3110, 3110, 3110].
        _compatibleJobsPerFormat = compatibleJobsPerFormat is { Count: > 0 }
            ? compatibleJobsPerFormat.ToArray()
            : Enumerable.Repeat(_fileCount, _formatCount).ToArray();
        foreach (var label in _formatLabels)
            _bytesByFormat[label] = 0;
    }

    /// <summary>Number of output formats in a multi-select run.</summary>
    public int FormatCount => _formatCount;

    /// <summary>
    /// Example: with no override, 3,110 files × 4 formats gives 12,440 jobs.
    /// </summary>
    public int TotalJobs => _totalJobsOverride ?? Math.Max(_fileCount * _formatCount, _fileCount);

    /// <summary>
    /// Folds what the previous pass left, clamps the index, then sums the earlier formats' job
    /// counts; e.g. [3110, 3000, 3110] with index 2 gives an offset of 6,110.
    /// </summary>
    public void BeginPass(int formatIndex)
    {
        FoldPassChartsIntoPrior();
        _formatIndex = Math.Clamp(formatIndex, 0, _formatCount - 1);
        _priorCompletedJobs = 0;
        for (var i = 0; i < _formatIndex && i < _compatibleJobsPerFormat.Length; i++)
            _priorCompletedJobs += _compatibleJobsPerFormat[i];
    }

    /// <summary>Call when a single-format pass finishes so errors are included in the running totals.</summary>
    public void EndPass(ParallelConversionProgress passProgress)
    {
        var charts = passProgress.Charts;
        // These counts are added once per call, so EndPass must run exactly once per pass or the
        // running totals double.
        _priorSuccessJobs += charts?.SuccessCount ?? 0;
        _priorFailJobs += charts?.FailCount ?? 0;
        _priorSkipJobs += charts?.SkipCount ?? 0;
        MergeFormatBytes(charts);
        // Folding here empties the pass dictionaries, so the fold in the next BeginPass adds
        // nothing twice.
        FoldPassChartsIntoPrior();
    }

    public ParallelConversionProgress Map(ParallelConversionProgress pass)
    {
        // Bytes and series are captured first so the chart builders below see this report's
        // values.
        MergeFormatBytes(pass.Charts);
        CapturePassChartSeries(pass.Charts);
        var completedInPass = Math.Max(0, pass.CompletedCount);
        // Capped at TotalJobs. Example: an offset of 6,220 plus 1,000 done in this pass is 7,220
        // of 12,440, and the int cast truncates 58.04 to 58%.
        var completedJobs = Math.Min(TotalJobs, _priorCompletedJobs + completedInPass);
        var percent = TotalJobs > 0 ? (int)(100.0 * completedJobs / TotalJobs) : 0;

        var successJobs = _priorSuccessJobs + (pass.Charts?.SuccessCount ?? 0);
        var failJobs = _priorFailJobs + (pass.Charts?.FailCount ?? 0);
        var skipJobs = _priorSkipJobs + (pass.Charts?.SkipCount ?? 0);
        var passSuccess = pass.Charts?.SuccessCount ?? 0;
        var passFail = pass.Charts?.FailCount ?? 0;
        var passSkip = pass.Charts?.SkipCount ?? 0;
        // Per-file counts stay pass-only, while the job counts above are cumulative.
        var completedFiles = pass.CompletedCount;

        var activeFormatsCompleted = pass.Charts?.ActiveFileFormatsCompleted ?? 0;
        var activeFormatsTotal = pass.Charts?.ActiveFileFormatsTotal ?? 0;
        // A missing or zero total is replaced by 0 of 1, so consumers that divide by it never see
        // zero.
        if (activeFormatsTotal <= 0)
        {
            activeFormatsTotal = 1;
            activeFormatsCompleted = 0;
        }

        // With a single format, the pass's own status message passes through unchanged.
        var status = _formatCount > 1
            ? $"{completedJobs:N0} of {TotalJobs:N0} file conversions ({percent}%)"
            : pass.StatusMessage;

        var charts = pass.Charts;
        ConversionChartSnapshot? multiCharts = null;
        // When a pass report has no charts, the mapped report carries none either.
        if (charts is not null)
        {
            multiCharts = new ConversionChartSnapshot
            {
                RateFilesPerMinute = charts.RateFilesPerMinute,
                RateMovingAverage = charts.RateMovingAverage,
                FilesCompletedPerWindow = charts.FilesCompletedPerWindow,
                CompletedOverTime = charts.CompletedOverTime,
                ElapsedSeconds = charts.ElapsedSeconds,
                SizeBuckets = BuildCumulativeSizeBuckets(),
                MegapixelBuckets = BuildCumulativeMegapixelBuckets(),
                CompletedByType = BuildCumulativeCompletedByType(),
                RemainingByType = charts.RemainingByType,
                TotalFiles = _fileCount > 0 ? _fileCount : charts.TotalFiles,
                CompletedCount = completedFiles,
                SuccessCount = passSuccess,
                FailCount = passFail,
                SkipCount = passSkip,
                TotalJobs = TotalJobs,
                CompletedJobs = completedJobs,
                SuccessJobs = successJobs,
                FailJobs = failJobs,
                SkipJobs = skipJobs,
                FormatCount = _formatCount,
                ActiveFileFormatsCompleted = activeFormatsCompleted,
                ActiveFileFormatsTotal = activeFormatsTotal,
                RemainingSourceBytes = charts.RemainingSourceBytes,
                CompletedSourceBytes = charts.CompletedSourceBytes,
                TotalSourceBytes = _totalSourceBytes > 0 ? _totalSourceBytes : charts.TotalSourceBytes,
                LatestBytesPerSecond = charts.LatestBytesPerSecond,
                InputMixCaption = charts.InputMixCaption,
                FormatSizeTotals = BuildFormatSizeTotals()
            };
        }

        return new ParallelConversionProgress
        {
            CompletedCount = completedFiles,
            TotalFiles = _fileCount > 0 ? _fileCount : pass.TotalFiles,
            PercentComplete = percent,
            CompletedJobs = completedJobs,
            TotalJobs = TotalJobs,
            FormatCount = _formatCount,
            ActiveFileFormatsCompleted = activeFormatsCompleted,
            ActiveFileFormatsTotal = activeFormatsTotal,
            ThreadStatuses = pass.ThreadStatuses,
            StatusMessage = status,
            ActivityMessage = pass.ActivityMessage,
            LastCompletedSourcePath = pass.LastCompletedSourcePath,
            Charts = multiCharts
        };
    }

    /// <summary>
    /// Folds the completed pass into <see cref="_priorCompletedByType"/> / <see cref="_priorSizeCompleted"/>
    /// / <see cref="_priorMegapixelCompleted"/> so the next pass's cumulative "Completed" series includes the
    /// work already finished in earlier formats (otherwise stacked Completed + Remaining would exceed a
    /// single-format denominator in pass 2+).
    /// </summary>
    private void FoldPassChartsIntoPrior()
    {
        foreach (var kv in _passCompletedByType)
            _priorCompletedByType[kv.Key] = _priorCompletedByType.GetValueOrDefault(kv.Key) + kv.Value;
        _passCompletedByType.Clear();
        foreach (var kv in _passSizeCompleted)
            _priorSizeCompleted[kv.Key] = _priorSizeCompleted.GetValueOrDefault(kv.Key) + kv.Value;
        _passSizeCompleted.Clear();
        // Queued counts are not accumulated; the builders add prior completed counts to the
        // current pass's queued counts instead.
        _passSizeQueued.Clear();
        foreach (var kv in _passMegapixelCompleted)
            _priorMegapixelCompleted[kv.Key] = _priorMegapixelCompleted.GetValueOrDefault(kv.Key) + kv.Value;
        _passMegapixelCompleted.Clear();
        _passMegapixelQueued.Clear();
    }

    /// <summary>
    /// Each call replaces the pass dictionaries rather than adding to them, so each report counts
    /// as the running state of the pass; blank labels and zero type counts are skipped, and
    /// negative bucket values become 0.
    /// </summary>
    private void CapturePassChartSeries(ConversionChartSnapshot? charts)
    {
        if (charts is null) return;
        _passCompletedByType.Clear();
        foreach (var row in charts.CompletedByType)
        {
            if (!string.IsNullOrWhiteSpace(row.Type) && row.Count > 0)
                _passCompletedByType[row.Type] = row.Count;
        }

        _passSizeCompleted.Clear();
        _passSizeQueued.Clear();
        foreach (var row in charts.SizeBuckets)
        {
            if (string.IsNullOrWhiteSpace(row.Label)) continue;
            _passSizeCompleted[row.Label] = Math.Max(0, row.Completed);
            _passSizeQueued[row.Label] = Math.Max(0, row.Queued);
        }

        _passMegapixelCompleted.Clear();
        _passMegapixelQueued.Clear();
        foreach (var row in charts.MegapixelBuckets)
        {
            if (string.IsNullOrWhiteSpace(row.Label)) continue;
            _passMegapixelCompleted[row.Label] = Math.Max(0, row.Completed);
            _passMegapixelQueued[row.Label] = Math.Max(0, row.Queued);
        }
    }

    /// <summary>
    /// Sums prior and pass counts per type, drops zero rows, and orders by count descending, then
    /// by name, so ties keep a stable order.
    /// </summary>
    private IReadOnlyList<ConversionTypeCount> BuildCumulativeCompletedByType()
    {
        var combined = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in _priorCompletedByType) combined[kv.Key] = kv.Value;
        foreach (var kv in _passCompletedByType)
            combined[kv.Key] = combined.GetValueOrDefault(kv.Key) + kv.Value;

        return combined
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ConversionTypeCount(kv.Key, kv.Value))
            .ToArray();
    }

    /// <summary>
    /// For each canonical label, queued is prior completed plus pass queued and completed is prior
    /// plus pass completed; e.g. 500 done earlier and 120 of 300 done now gives 620 of 800. Labels
    /// with neither value are skipped.
    /// </summary>
    private IReadOnlyList<ConversionSizeBucketCount> BuildCumulativeSizeBuckets()
    {
        var labels = ConversionSizeBuckets.All;
        var rows = new List<ConversionSizeBucketCount>(labels.Length);
        foreach (var label in labels)
        {
            var prior = _priorSizeCompleted.GetValueOrDefault(label);
            var pass = _passSizeCompleted.GetValueOrDefault(label);
            var passQueued = _passSizeQueued.GetValueOrDefault(label);
            var completed = prior + pass;
            var queued = prior + passQueued;
            if (queued <= 0 && completed <= 0) continue;
            rows.Add(new ConversionSizeBucketCount(label, queued, completed));
        }

        // Include any custom labels that may exist outside the canonical list.
        foreach (var kv in _passSizeQueued)
        {
            // Labels outside the canonical list come only from the pass's queued entries and are
            // appended after the canonical rows.
            if (Array.IndexOf(labels, kv.Key) >= 0) continue;
            var prior = _priorSizeCompleted.GetValueOrDefault(kv.Key);
            var pass = _passSizeCompleted.GetValueOrDefault(kv.Key);
            rows.Add(new ConversionSizeBucketCount(kv.Key, prior + kv.Value, prior + pass));
        }

        return rows;
    }

    /// <summary>
    /// Applies the same prior-plus-pass rules as BuildCumulativeSizeBuckets to the megapixel
    /// buckets.
    /// </summary>
    private IReadOnlyList<ConversionSizeBucketCount> BuildCumulativeMegapixelBuckets()
    {
        var labels = ConversionMegapixelBuckets.All;
        var rows = new List<ConversionSizeBucketCount>(labels.Length);
        foreach (var label in labels)
        {
            var prior = _priorMegapixelCompleted.GetValueOrDefault(label);
            var pass = _passMegapixelCompleted.GetValueOrDefault(label);
            var passQueued = _passMegapixelQueued.GetValueOrDefault(label);
            var completed = prior + pass;
            var queued = prior + passQueued;
            if (queued <= 0 && completed <= 0) continue;
            rows.Add(new ConversionSizeBucketCount(label, queued, completed));
        }

        foreach (var kv in _passMegapixelQueued)
        {
            if (Array.IndexOf(labels, kv.Key) >= 0) continue;
            var prior = _priorMegapixelCompleted.GetValueOrDefault(kv.Key);
            var pass = _passMegapixelCompleted.GetValueOrDefault(kv.Key);
            rows.Add(new ConversionSizeBucketCount(kv.Key, prior + kv.Value, prior + pass));
        }

        return rows;
    }

    private void MergeFormatBytes(ConversionChartSnapshot? charts)
    {
        if (charts?.FormatSizeTotals is null)
            return;
        foreach (var row in charts.FormatSizeTotals)
        {
            // "Original" is skipped because BuildFormatSizeTotals supplies it from the
            // constructor's source total.
            if (string.Equals(row.Label, "Original", StringComparison.OrdinalIgnoreCase))
                continue;
            if (row.Bytes <= 0)
                continue;
            // Reuses the configured casing of a matching label so a new key matches its output
            // row; keeping only the maximum means a smaller later report never lowers a format's
            // figure.
            var key = _formatLabels.FirstOrDefault(l => string.Equals(l, row.Label, StringComparison.OrdinalIgnoreCase)) ?? row.Label;
            var priorBytes = _bytesByFormat.GetValueOrDefault(key);
            if (row.Bytes > priorBytes)
                _bytesByFormat[key] = row.Bytes;
        }
    }

    private IReadOnlyList<ConversionFormatSizeTotal> BuildFormatSizeTotals()
    {
        // "Original" comes first, then each configured label in order, with 0 for any format not
        // yet reported; keys not among the configured labels are not listed.
        var rows = new List<ConversionFormatSizeTotal>(_formatLabels.Length + 1)
        {
            new("Original", _totalSourceBytes)
        };

        foreach (var label in _formatLabels)
        {
            rows.Add(new ConversionFormatSizeTotal(label, _bytesByFormat.GetValueOrDefault(label)));
        }

        return rows;
    }
}
