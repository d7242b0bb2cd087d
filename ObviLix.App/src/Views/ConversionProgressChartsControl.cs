/*
 * A WPF control draws batch conversion progress as four ScottPlot charts in a two-by-two grid,
 * with a lifetime-total card below them. Callers pass a ConversionChartSnapshot to ApplySnapshot,
 * which rebuilds the chart data and then redraws every plot: three nested progress rings, two
 * horizontal bucket bar charts, and a vertical size-per-format chart. The last snapshot is kept so
 * the Loaded handler can rebuild from it. Reset empties the plots and captions for a new batch,
 * and SetLifetimeTotal updates the card on its own. Plot colors are read from application resource
 * brushes each time a plot is styled, with fallbacks when a brush is missing or too dark.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObviLix.Core.Conversion;
using ObviLix.Core.Localization;
using ScottPlot;
using ScottPlot.WPF;
using Color = ScottPlot.Color;
using Orientation = ScottPlot.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ObviLix.App.Views;

/// <summary>
/// Lifetime stats plus: progress rings (combined / per-format / per-file),
/// throughput, histograms, and format size totals.
/// </summary>
public sealed class ConversionProgressChartsControl : UserControl
{
    /// <summary>
    /// Latest snapshot that was applied, or null before the first one and after Reset. The Loaded
    /// handler uses it to rebuild the charts.
    /// </summary>
    private ConversionChartSnapshot? _lastSnapshot;

    /// <summary>
    /// Each plot is created once, with mouse input turned off. Updates clear these same instances
    /// and fill them again rather than replacing them.
    /// </summary>
    private readonly WpfPlot _progressPlot = CreatePlot();
    private readonly WpfPlot _sizePlot = CreatePlot();
    private readonly WpfPlot _megapixelPlot = CreatePlot();
    private readonly WpfPlot _formatSizePlot = CreatePlot();
    private readonly TextBlock _progressCaption = CreateCaption();
    /// <summary>
    /// Unlike the other captions, the legend is filled with coloured Run inlines, not with Text.
    /// </summary>
    private readonly TextBlock _progressLegend = CreateCaption();
    private readonly TextBlock _formatSizeCaption = CreateCaption();
    private readonly TextBlock _lifetimeTotalText = CreateLifetimeTotalText();

    public ConversionProgressChartsControl()
    {
        // Star rows with MinHeight 0, plus clipping, let the chart cells shrink as far as the
        // control does; anything that overflows is cut off.
        var charts = new Grid { ClipToBounds = true };
        charts.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
        charts.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
        charts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        charts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // WrapPlot adds one auto-sized row for each text block passed in, so only the progress
        // cell gets both a caption and a legend.
        AddCell(charts, WrapPlot("Progress", _progressPlot, _progressCaption, _progressLegend), 0, 0);
        AddCell(charts, WrapPlot("By size", _sizePlot), 0, 1);
        AddCell(charts, WrapPlot("By megapixels", _megapixelPlot), 1, 0);
        AddCell(charts, WrapPlot("Size by format", _formatSizePlot, _formatSizeCaption), 1, 1);

        var totalCard = new Border
        {
            Margin = new Thickness(4, 6, 4, 0),
            Padding = new Thickness(10, 6, 10, 6),
            Background = TryFindBrush("SurfaceBrush"),
            BorderBrush = TryFindBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = _lifetimeTotalText,
            ToolTip = "Lifetime successful file conversions. Each output format counts as one (one file to seven formats = seven)."
        };

        // The charts grid takes all the height left over, and the total card below it is sized to
        // its content.
        var root = new Grid { Margin = new Thickness(0, 4, 0, 0), ClipToBounds = true };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(charts, 0);
        root.Children.Add(charts);
        Grid.SetRow(totalCard, 1);
        root.Children.Add(totalCard);
        Content = root;
        MinHeight = 0;
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        ClipToBounds = true;
        // A snapshot applied before the control loaded is rebuilt here, which restyles its plots
        // with the brushes found now. Without a snapshot, the empty plots are only redrawn.
        Loaded += (_, _) =>
        {
            if (_lastSnapshot is not null)
                ApplySnapshot(_lastSnapshot);
            else
                RefreshAll();
        };
        // A resize only redraws the plots; the plotted data is not rebuilt.
        SizeChanged += (_, _) => RefreshAll();
    }

    /// <summary>Clears charts and hides detail text when starting a new batch.</summary>
    public void Reset()
    {
        // Clearing the snapshot stops a later Loaded event from bringing back the previous batch.
        // The lifetime total card is left unchanged.
        _lastSnapshot = null;
        Clear(_progressPlot);
        Clear(_sizePlot);
        Clear(_megapixelPlot);
        Clear(_formatSizePlot);
        _progressCaption.Text = "";
        _progressLegend.Inlines.Clear();
        _formatSizeCaption.Text = "";
        // Cleared plots are restyled with autoScale off, so the empty axes keep their theme
        // colours without fitting limits to data that no longer exists.
        StylePie(_progressPlot);
        StyleCartesian(_sizePlot, autoScale: false);
        StyleCartesian(_megapixelPlot, autoScale: false);
        StyleCartesian(_formatSizePlot, autoScale: false);
        RefreshAll();
    }

    public void SetLifetimeTotal(long total)
    {
        // With N0 formatting, 12345 shows as "12,345" under an en-US culture; zero or negative
        // totals print a plain 0.
        _lifetimeTotalText.Text = total <= 0
            ? "Total file conversions: 0"
            : $"Total file conversions: {total:N0}";
    }

    public void ApplySnapshot(ConversionChartSnapshot snapshot)
    {
        // A null snapshot changes nothing, so the charts and the stored snapshot stay as they
        // were.
        if (snapshot is null)
            return;

        _lastSnapshot = snapshot;
        UpdateProgressRings(snapshot);
        // With remainingMode false, the size chart shows completed counts, the same way the
        // megapixel chart does.
        UpdateSizeTracks(snapshot, _sizePlot, remainingMode: false);
        UpdateMegapixelTracks(snapshot);
        UpdateFormatSizeBars(snapshot);
        RefreshAll();
    }

    /// <summary>
    /// Builds three concentric rings. The outer ring shows every job (a file in one output format)
    /// by outcome. The middle ring shows progress through the current format pass, or per-file
    /// outcomes when there is only one format. The inner ring shows the formats finished for the
    /// active file. It then writes the caption and the legend.
    /// </summary>
    private void UpdateProgressRings(ConversionChartSnapshot snapshot)
    {
        // Axis rules are cleared along with the plottables so neither builds up over repeated
        // snapshots.
        _progressPlot.Plot.Clear();
        _progressPlot.Plot.Axes.Rules.Clear();

        // Uses the larger of the job and file counts and never goes below 1, so later divisions
        // never divide by zero. For example, TotalJobs 0 and TotalFiles 0 give 1.
        var totalJobs = Math.Max(snapshot.TotalJobs, snapshot.TotalFiles);
        if (totalJobs <= 0)
            totalJobs = Math.Max(1, snapshot.TotalFiles);

        var doneSuccess = Math.Max(0, snapshot.SuccessJobs);
        var doneFail = Math.Max(0, snapshot.FailJobs);
        var doneSkip = Math.Max(0, snapshot.SkipJobs);

        // When no job outcomes have been reported but files have completed, the per-file outcome
        // counts are used instead.
        if (doneSuccess + doneFail + doneSkip == 0 && snapshot.CompletedCount > 0)
        {
            doneSuccess = snapshot.SuccessCount;
            doneFail = snapshot.FailCount;
            doneSkip = snapshot.SkipCount;
        }

        var doneSum = doneSuccess + doneFail + doneSkip;
        // When CompletedJobs is positive it can raise the done count above the outcome sum, and
        // the result is capped at totalJobs. For example, a sum of 5, CompletedJobs 7 and
        // totalJobs 20 give 7.
        var doneTotal = snapshot.CompletedJobs > 0
            ? Math.Min(totalJobs, Math.Max(doneSum, snapshot.CompletedJobs))
            : Math.Min(totalJobs, doneSum);

        // Scales outcomes down when they add up to more than the total. Math.Round rounds halves
        // to the even number, so the sum can still come out too high, and any excess is taken from
        // success. For example, totalJobs 2 with outcomes 1/1/1 gives a scale of 0.667; each
        // outcome rounds back to 1, the sum is 3, and success drops to 0.
        if (doneSum > totalJobs && doneSum > 0)
        {
            var scale = (double)totalJobs / doneSum;
            doneSuccess = (int)Math.Round(doneSuccess * scale);
            doneFail = (int)Math.Round(doneFail * scale);
            doneSkip = (int)Math.Round(doneSkip * scale);
            var scaledSum = doneSuccess + doneFail + doneSkip;
            if (scaledSum > totalJobs)
                doneSuccess = Math.Max(0, doneSuccess - (scaledSum - totalJobs));
            doneTotal = Math.Min(totalJobs, doneSuccess + doneFail + doneSkip);
        }

        var remainingJobs = Math.Max(0, totalJobs - doneTotal);

        // The file count per pass comes from integer division of jobs by formats, not from
        // snapshot.TotalFiles. For example, 21 jobs and 3 formats give 7 files.
        var formatCount = Math.Max(1, snapshot.FormatCount);
        var totalFiles = Math.Max(1, totalJobs / formatCount);

        int fileDone;
        int fileFail;
        int fileSkip;
        int fileRemaining;

        // Completed jobs are treated as passes of totalFiles each. With 7 files, doneTotal 10 puts
        // 3 of 7 on the middle ring. doneTotal 14 gives a remainder of 0, and the full ring is
        // shown instead of an empty one. Fail and skip are always zero in this branch.
        if (formatCount > 1 && totalJobs > totalFiles)
        {
            var phaseProgress = doneTotal % totalFiles;
            if (doneTotal > 0 && phaseProgress == 0)
            {
                fileDone = totalFiles;
                fileFail = 0;
                fileSkip = 0;
                fileRemaining = 0;
            }
            else
            {
                fileDone = phaseProgress;
                fileFail = 0;
                fileSkip = 0;
                fileRemaining = totalFiles - phaseProgress;
            }
        }
        else
        {
            // With one format, the middle ring shows file outcomes, with the remaining count
            // measured against TotalFiles.
            fileDone = Math.Max(0, snapshot.SuccessCount);
            fileFail = Math.Max(0, snapshot.FailCount);
            fileSkip = Math.Max(0, snapshot.SkipCount);
            fileRemaining = Math.Max(0, snapshot.TotalFiles - (fileDone + fileFail + fileSkip));
        }

        // Ceiling division, limited to the range 1 to formatCount. With 7 files, 10 done gives
        // (10+6)/7 = 2, 14 done also gives 2, and 15 done gives 3, so finishing a pass exactly
        // still reports that pass.
        int currentFormat = formatCount <= 1
            ? 1
            : doneTotal <= 0
                ? 1
                : Math.Min(formatCount, (doneTotal + totalFiles - 1) / totalFiles);

        // When no sub-total is reported while jobs remain, a placeholder of formatCount (or 1)
        // with nothing completed draws an empty inner track, and the caption shows "file 0/N".
        var subCompleted = Math.Max(0, snapshot.ActiveFileFormatsCompleted);
        var subTotal = Math.Max(0, snapshot.ActiveFileFormatsTotal);
        if (subTotal <= 0 && doneTotal < totalJobs)
        {
            subTotal = formatCount > 1 ? formatCount : 1;
            subCompleted = 0;
        }

        var doneColor = ScottPlot.Colors.MediumSeaGreen;
        var teal = new Color(32, 178, 170);
        var accentColor = AccentScottColor();
        var failColor = ScottPlot.Colors.Tomato;
        var skipColor = ScottPlot.Colors.GoldenRod;
        var remainingColor = ScottPlot.Colors.Gray.WithAlpha(140);
        var innerIdle = ScottPlot.Colors.Gray.WithAlpha(100);

        // Radius and hole fraction set each ring's band: about 0.82 to 1.0 for the outer ring,
        // 0.518 to 0.74 for the middle, and 0.218 to 0.52 for the inner. This leaves gaps between
        // the rings.
        AddRing(BuildOutcomeSlices(doneSuccess, doneFail, doneSkip, remainingJobs, doneColor, failColor, skipColor, remainingColor), 1.0, 0.82);
        AddRing(BuildOutcomeSlices(fileDone, fileFail, fileSkip, fileRemaining, teal, failColor, skipColor, remainingColor), 0.74, 0.70);

        if (subTotal > 0)
        {
            var innerRemaining = Math.Max(0, subTotal - subCompleted);
            var innerSlices = new List<PieSlice>();
            if (subCompleted > 0)
            {
                innerSlices.Add(new PieSlice
                {
                    Value = subCompleted,
                    FillColor = accentColor,
                    Label = string.Empty
                });
            }
            // Once every format is complete, a 0.0001 slice leaves the ring almost entirely
            // accent. When both counts are zero, a value of 1 draws a full idle track.
            innerSlices.Add(new PieSlice
            {
                Value = innerRemaining > 0 ? innerRemaining : (subCompleted > 0 ? 0.0001 : 1),
                FillColor = innerIdle,
                Label = string.Empty
            });
            AddRing(innerSlices, 0.52, 0.42);
        }
        else
        {
            // With no sub-progress at all, the inner ring is a single idle slice.
            AddRing(

            [
                new PieSlice { Value = 1, FillColor = innerIdle, Label = string.Empty }
            ], 0.52, 0.42);
        }

        // Each ring has ManageAxisLimits off, so these fixed limits, just past the outer radius of
        // 1.0, are what frames all three rings.
        StylePie(_progressPlot);
        _progressPlot.Plot.Axes.SetLimits(-1.02, 1.02, -1.02, 1.02);
        // Percent is capped at 100 and shown without decimals.
        var outerPercent = totalJobs > 0 ? Math.Min(100, 100.0 * doneTotal / totalJobs) : 0;
        var progressParts = new List<string>
        {
            $"{doneTotal:N0}/{totalJobs:N0} conversions (outer, {outerPercent:0}%)"
        };
        if (formatCount > 1)
        {
            progressParts.Add($"{fileDone:N0}/{totalFiles:N0} this format (middle)");
            progressParts.Add($"format {currentFormat}/{formatCount}");
        }
        else
        {
            // The denominator is never smaller than the processed count, so the middle-ring text
            // cannot read something like 12/10.
            var inspected = Math.Max(snapshot.TotalFiles, fileDone + fileFail + fileSkip);
            progressParts.Add($"{fileDone + fileFail + fileSkip:N0}/{inspected:N0} files (middle)");
        }

        if (subTotal > 0)
        {
            progressParts.Add($"file {subCompleted}/{subTotal}");
        }

        // The property pattern unwraps the nullable rate; a missing or non-positive throughput is
        // left out of the caption.
        if (snapshot.LatestBytesPerSecond is { } bps && bps > 0)
            progressParts.Add(FormatBytesPerSec(bps));

        _progressCaption.Text = string.Join(" · ", progressParts);
        UpdateProgressLegend(
            doneSuccess,
            doneFail,
            doneSkip,
            remainingJobs,
            doneColor,
            teal,
            accentColor,
            failColor,
            skipColor,
            remainingColor,
            formatCount);
    }

    /// <summary>
    /// Adds one pie to the progress plot. An empty slice list gets a faint full slice so the ring
    /// is still drawn. Labels, padding, explosion and outlines are zeroed so the rings stay
    /// concentric. ManageAxisLimits is off so each pie leaves the fixed limits alone.
    /// </summary>
    private void AddRing(List<PieSlice> slices, double radius, double donutFraction)
    {
        if (slices.Count == 0)
        {
            slices.Add(new PieSlice
            {
                Value = 1,
                FillColor = ScottPlot.Colors.Gray.WithAlpha(80),
                Label = string.Empty
            });
        }

        var pie = _progressPlot.Plot.Add.Pie(slices);
        pie.Radius = radius;
        pie.DonutFraction = donutFraction;
        pie.ExplodeFraction = 0;
        pie.Padding = 0;
        pie.SliceLabelDistance = 0;
        pie.LineWidth = 0;
        pie.ManageAxisLimits = false;
    }

    /// <summary>
    /// Returns slices in the order done, fail, skip, remaining, leaving out zero counts. If every
    /// count is zero, one remaining-coloured slice of value 1 keeps the ring visible as an empty
    /// track.
    /// </summary>
    private static List<PieSlice> BuildOutcomeSlices(
        int done,
        int fail,
        int skip,
        int remaining,
        Color doneColor,
        Color failColor,
        Color skipColor,
        Color remainingColor)
    {
        var slices = new List<PieSlice>();

        if (done > 0)
        {
            slices.Add(new PieSlice
            {
                Value = done,
                FillColor = doneColor,
                Label = string.Empty
            });
        }

        if (fail > 0)
        {
            slices.Add(new PieSlice
            {
                Value = fail,
                FillColor = failColor,
                Label = string.Empty
            });
        }

        if (skip > 0)
        {
            slices.Add(new PieSlice
            {
                Value = skip,
                FillColor = skipColor,
                Label = string.Empty
            });
        }

        if (remaining > 0 || slices.Count == 0)
        {
            slices.Add(new PieSlice
            {
                Value = remaining > 0 ? remaining : 1,
                FillColor = remainingColor,
                Label = string.Empty
            });
        }

        return slices;
    }

    /// <summary>
    /// Writes two legend lines. The first lists the outer ring's outcome counts; the second says
    /// which ring stands for what. Only the outer ring's counts appear here.
    /// </summary>
    private void UpdateProgressLegend(
        int done,
        int fail,
        int skip,
        int remaining,
        Color outerDoneColor,
        Color middleDoneColor,
        Color innerDoneColor,
        Color failColor,
        Color skipColor,
        Color remainingColor,
        int formatCount)
    {
        _progressLegend.Inlines.Clear();
        var first = true;

        // Puts four spaces before every item except the first on a line. It converts the ScottPlot
        // colour to a WPF brush component by component for the bullet.
        void AddItem(Color color, string text)
        {
            if (!first)
                _progressLegend.Inlines.Add(new Run("    "));
            first = false;

            var swatch = new Run("● ")
            {
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B)),
                FontSize = 11
            };
            var label = new Run(text)
            {
                Foreground = TryFindBrush("TextSecondaryBrush") ?? TryFindBrush("TextPrimaryBrush") ?? System.Windows.Media.Brushes.LightGray,
                FontSize = 10
            };
            _progressLegend.Inlines.Add(swatch);
            _progressLegend.Inlines.Add(label);
        }

        if (done > 0)
            AddItem(outerDoneColor, $"Done ({done:N0})");
        if (fail > 0)
            AddItem(failColor, $"Fail ({fail:N0})");
        if (skip > 0)
            AddItem(skipColor, $"Skip ({skip:N0})");
        // Shows "Waiting" in place of a remaining count when every count is zero.
        if (remaining > 0 || (done == 0 && fail == 0 && skip == 0))
            AddItem(remainingColor, remaining > 0 ? $"Remaining ({remaining:N0})" : "Waiting");

        // Resetting the flag starts the second line without the leading spacer.
        _progressLegend.Inlines.Add(new LineBreak());
        first = true;

        AddItem(outerDoneColor, "Outer: conversions (files×formats)");
        AddItem(
            middleDoneColor,
            formatCount > 1 ? $"Middle: format wave (×{formatCount})" : "Middle: files");
        AddItem(innerDoneColor, formatCount > 1 ? "Inner: current file's formats" : "Inner: current file");
    }

    /// <summary>
    /// The megapixel chart uses the shared bucket renderer without the remaining mode.
    /// </summary>
    private void UpdateMegapixelTracks(ConversionChartSnapshot snapshot)
        => UpdateBucketTracks(snapshot.MegapixelBuckets, _megapixelPlot);

    /// <summary>
    /// Draws a horizontal gray bar for each bucket's queued count, with an accent bar for its
    /// completed count at the same position. Positions are reversed so the first bucket is drawn at
    /// the top: with 4 buckets, index 0 sits at position 3. An empty bucket list only restyles the
    /// plot.
    /// </summary>
    private void UpdateBucketTracks(IReadOnlyList<ConversionSizeBucketCount> buckets, WpfPlot plot)
    {
        plot.Plot.Clear();

        if (buckets.Count == 0)
        {
            StyleCartesian(plot, autoScale: false);
            return;
        }

        var queuedBars = new List<Bar>();
        var completedBars = new List<Bar>();
        var ticks = new double[buckets.Count];
        var labels = new string[buckets.Count];

        for (var i = 0; i < buckets.Count; i++)
        {
            var position = buckets.Count - 1 - i;
            var bucket = buckets[i];
            ticks[i] = position;
            labels[i] = bucket.Label;

            var queued = Math.Max(bucket.Queued, 0);
            var done = Math.Max(bucket.Completed, 0);

            queuedBars.Add(new Bar
            {
                Position = position,
                Value = queued,
                ValueBase = 0,
                Orientation = Orientation.Horizontal,
                FillColor = ScottPlot.Colors.Gray.WithAlpha(90),
                Size = 0.55
            });

            completedBars.Add(new Bar
            {
                Position = position,
                Value = done,
                ValueBase = 0,
                Orientation = Orientation.Horizontal,
                FillColor = AccentScottColor(),
                Size = 0.55,
                Label = $"{done:N0} / {queued:N0}"
            });
        }

        // Queued bars are added first so the completed bars are drawn over them.
        plot.Plot.Add.Bars(queuedBars.ToArray());
        var completedPlot = plot.Plot.Add.Bars(completedBars.ToArray());
        completedPlot.ValueLabelStyle.ForeColor = ForegroundColor();
        completedPlot.ValueLabelStyle.Bold = true;
        completedPlot.ValueLabelStyle.FontSize = 11;

        // Manual ticks put each bucket label exactly at its bar position, in place of numeric
        // ticks.
        plot.Plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks, labels);
        StyleCartesian(plot, autoScale: true);
    }

    /// <summary>
    /// Draws one vertical bar per FormatSizeTotals entry. An entry labelled "Original", matched
    /// without regard to case, gets the localized label and a gray bar; the others take palette
    /// colours. An empty list shows the waiting caption.
    /// </summary>
    private void UpdateFormatSizeBars(ConversionChartSnapshot snapshot)
    {
        _formatSizePlot.Plot.Clear();

        var totals = snapshot.FormatSizeTotals;
        if (totals.Count == 0)
        {
            StyleCartesian(_formatSizePlot, autoScale: false);
            _formatSizeCaption.Text = Strings.Get("charts.waitingBatch");
            return;
        }

        var bars = new List<Bar>();
        var ticks = new double[totals.Count];
        var labels = new string[totals.Count];
        long max = 0;
        long transcodedTotal = 0;

        for (var i = 0; i < totals.Count; i++)
        {
            var total = totals[i];
            ticks[i] = i;
            labels[i] = string.Equals(total.Label, "Original", StringComparison.OrdinalIgnoreCase)
                ? Strings.Get("charts.original")
                : total.Label;

            var bytes = Math.Max(0L, total.Bytes);
            if (bytes > max)
                max = bytes;

            // The transcoded total adds up every entry except the original, for the caption below.
            if (!string.Equals(total.Label, "Original", StringComparison.OrdinalIgnoreCase))
                transcodedTotal += bytes;

            // The palette index is offset by one, so with the original at index 0 the first format
            // takes the first palette colour.
            var barColor = string.Equals(total.Label, "Original", StringComparison.OrdinalIgnoreCase)
                ? ScottPlot.Colors.Gray.WithAlpha(160)
                : PaletteColor(i - 1);

            bars.Add(new Bar
            {
                Position = i,
                Value = bytes,
                Orientation = Orientation.Vertical,
                FillColor = barColor,
                Size = 0.55,
                Label = FormatByteSize(bytes)
            });
        }

        var barPlot = _formatSizePlot.Plot.Add.Bars(bars.ToArray());
        barPlot.ValueLabelStyle.ForeColor = ForegroundColor();
        barPlot.ValueLabelStyle.Bold = true;
        barPlot.ValueLabelStyle.FontSize = 10;
        _formatSizePlot.Plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks, labels);
        StyleCartesian(_formatSizePlot, autoScale: false);

        // Leaves 25% headroom above the tallest bar for its value label; when every size is zero
        // the y range is 0 to 1. The x limits give each 0.55-wide bar some margin at both ends.
        var yMax = max > 0 ? max * 1.25 : 1;
        _formatSizePlot.Plot.Axes.SetLimits(-0.6, totals.Count - 0.4, 0, yMax);
        _formatSizePlot.Plot.Axes.Left.Label.Text = Strings.Get("charts.bytes");
        ApplyAxisLabelColors(_formatSizePlot, ForegroundColor());

        // The caption treats entry 0 as the original. With exactly two entries it names the single
        // output and its size, using the raw label. Otherwise it counts the entries after the
        // first and shows their combined size.
        var originalBytes = totals[0].Bytes;
        _formatSizeCaption.Text = totals.Count == 2
            ? Strings.Format(
                "charts.originalPair",
                FormatByteSize(originalBytes),
                totals[1].Label,
                FormatByteSize(totals[1].Bytes))
            : Strings.Format("charts.formatsOutputs", totals.Count - 1, FormatByteSize(transcodedTotal));
    }

    /// <summary>
    /// Works like the bucket renderer over SizeBuckets, but in remaining mode the accent bar and
    /// its label show queued minus completed, clamped at zero. For example, queued 10 with 4 done
    /// shows 6 / 10 in place of 4 / 10.
    /// </summary>
    private void UpdateSizeTracks(ConversionChartSnapshot snapshot, WpfPlot plot, bool remainingMode)
    {
        plot.Plot.Clear();

        var buckets = snapshot.SizeBuckets;
        if (buckets.Count == 0)
        {
            StyleCartesian(plot, autoScale: false);
            return;
        }

        var queuedBars = new List<Bar>();
        var completedBars = new List<Bar>();
        var ticks = new double[buckets.Count];
        var labels = new string[buckets.Count];

        for (var i = 0; i < buckets.Count; i++)
        {
            var position = buckets.Count - 1 - i;
            var bucket = buckets[i];
            ticks[i] = position;
            labels[i] = bucket.Label;

            var queued = Math.Max(bucket.Queued, 0);
            var done = Math.Max(bucket.Completed, 0);
            var remaining = Math.Max(queued - done, 0);
            var display = remainingMode ? remaining : done;
            var gray = ScottPlot.Colors.Gray.WithAlpha(90);
            var accent = AccentScottColor();

            queuedBars.Add(new Bar
            {
                Position = position,
                Value = queued,
                ValueBase = 0,
                Orientation = Orientation.Horizontal,
                FillColor = gray,
                Size = 0.55
            });

            completedBars.Add(new Bar
            {
                Position = position,
                Value = display,
                ValueBase = 0,
                Orientation = Orientation.Horizontal,
                FillColor = accent,
                Size = 0.55,
                Label = $"{display:N0} / {queued:N0}"
            });
        }

        plot.Plot.Add.Bars(queuedBars.ToArray());
        var labeledPlot = plot.Plot.Add.Bars(completedBars.ToArray());
        labeledPlot.ValueLabelStyle.ForeColor = ForegroundColor();
        labeledPlot.ValueLabelStyle.Bold = true;
        labeledPlot.ValueLabelStyle.FontSize = 11;

        plot.Plot.Axes.Left.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks, labels);
        StyleCartesian(plot, autoScale: true);
    }

    /// <summary>
    /// Hides axes, grid, legend and frame, and sets zero margins, so the rings fill the
    /// surface-coloured plot.
    /// </summary>
    private void StylePie(WpfPlot plot)
    {
        var bg = BackgroundColor();
        plot.Plot.FigureBackground.Color = bg;
        plot.Plot.DataBackground.Color = bg;
        plot.Plot.HideLegend();
        plot.Plot.Axes.Frameless();
        plot.Plot.HideGrid();
        plot.Plot.Layout.Frameless();
        plot.Plot.Axes.Margins(0, 0);
        plot.Plot.ScaleFactor = 1;
    }

    /// <summary>
    /// Shows axes and a grid in the foreground colour at alpha 40. The legend is styled but kept
    /// hidden.
    /// </summary>
    private void StyleCartesian(WpfPlot plot, bool autoScale)
    {
        var bg = BackgroundColor();
        var fg = ForegroundColor();
        var grid = fg.WithAlpha(40);

        plot.Plot.FigureBackground.Color = bg;
        plot.Plot.DataBackground.Color = bg;
        plot.Plot.ShowAxesAndGrid();
        plot.Plot.Axes.Color(fg);
        ApplyAxisLabelColors(plot, fg);
        plot.Plot.Grid.MajorLineColor = grid;
        plot.Plot.Grid.IsVisible = true;
        plot.Plot.Legend.BackgroundColor = bg.WithAlpha(200);
        plot.Plot.Legend.FontColor = fg;
        plot.Plot.Legend.OutlineColor = grid;
        plot.Plot.Legend.Alignment = Alignment.UpperRight;
        plot.Plot.HideLegend();

        // Rescales to the current bars and applies margins of 0.06 horizontally and 0.14
        // vertically. Callers that set their own limits pass false.
        if (autoScale)
        {
            plot.Plot.Axes.AutoScale();
            plot.Plot.Axes.Margins(0.06, 0.14);
        }
    }

    /// <summary>
    /// Applies label and tick colors to every axis, including the axis label style of axis panels.
    /// </summary>
    private static void ApplyAxisLabelColors(WpfPlot plot, Color fg)
    {
        // Axis panels also get their title label colour, on top of the tick colours every axis
        // receives.
        foreach (var axis in plot.Plot.Axes.GetAxes())
        {
            axis.TickLabelStyle.ForeColor = fg;
            axis.MajorTickStyle.Color = fg;
            axis.MinorTickStyle.Color = fg.WithAlpha(160);

            if (axis is ScottPlot.AxisPanels.AxisBase panel)
            {
                panel.LabelStyle.ForeColor = fg;
                panel.LabelFontColor = fg;
            }
        }
    }

    /// <summary>
    /// Falls back to black when SurfaceBrush is missing or is not a solid colour.
    /// </summary>
    private Color BackgroundColor()
        => BrushToScott(TryFindBrush("SurfaceBrush"), ScottPlot.Colors.Black);

    private Color ForegroundColor()
    {
        // Falls back to white when the primary text brush is missing or not solid.
        var primary = BrushToScott(TryFindBrush("TextPrimaryBrush"), ScottPlot.Colors.White);
        var background = BackgroundColor();
        // A dark text brush, under 300 for R+G+B, would vanish on a plot background that is dark
        // too, so a light grey is used then; on a light background the dark text stays.
        if (primary.R + primary.G + primary.B < 300 && background.R + background.G + background.B < 300)
            return new Color(220, 220, 220);
        return primary;
    }

    /// <summary>
    /// The order in which RefreshAll redraws the plots.
    /// </summary>
    private IEnumerable<WpfPlot> AllPlots()
    {
        yield return _progressPlot;
        yield return _megapixelPlot;
        yield return _sizePlot;
        yield return _formatSizePlot;
    }

    private void RefreshAll()
    {
        foreach (var plot in AllPlots())
            plot.Refresh();
    }

    /// <summary>
    /// Removes plottables only; styling is applied again by the callers.
    /// </summary>
    private static void Clear(WpfPlot plot) => plot.Plot.Clear();

    private static WpfPlot CreatePlot()
    {
        var plot = new WpfPlot
        {
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 0
        };
        // With input turned off, users cannot pan or zoom away from the limits set in code.
        plot.UserInputProcessor.IsEnabled = false;
        return plot;
    }

    /// <summary>
    /// The brush is looked up once from application resources when the field is initialized, and
    /// falls back to the secondary text brush.
    /// </summary>
    private static TextBlock CreateCaption()
        => new()
        {
            FontSize = 10,
            Margin = new Thickness(4, 0, 4, 1),
            Foreground = TryFindBrush("TextMutedBrush") ?? TryFindBrush("TextSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };

    private static TextBlock CreateLifetimeTotalText()
        => new()
        {
            Text = "Total file conversions: 0",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Foreground = TryFindBrush("TextPrimaryBrush") ?? TryFindBrush("TextSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };

    /// <summary>
    /// Builds a title row, optional caption and legend rows, and a star row that gives the plot the
    /// rest of the height. The row counter places each optional element directly under the previous
    /// one.
    /// </summary>
    private static Border WrapPlot(string title, WpfPlot plot, TextBlock? caption = null, TextBlock? legend = null)
    {
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (caption is not null)
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (legend is not null)
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 0, 4, 2),
            Foreground = TryFindBrush("TextSecondaryBrush") ?? TryFindBrush("TextPrimaryBrush")
        };
        Grid.SetRow(label, 0);
        stack.Children.Add(label);

        var row = 1;
        if (caption is not null)
        {
            Grid.SetRow(caption, row++);
            stack.Children.Add(caption);
        }

        if (legend is not null)
        {
            legend.Margin = new Thickness(4, 0, 4, 2);
            Grid.SetRow(legend, row++);
            stack.Children.Add(legend);
        }

        Grid.SetRow(plot, row);
        stack.Children.Add(plot);

        return new Border
        {
            Child = stack,
            Margin = new Thickness(4),
            Background = TryFindBrush("SurfaceBrush"),
            BorderBrush = TryFindBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4)
        };
    }

    private static void AddCell(Grid grid, UIElement element, int row, int col)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, col);
        grid.Children.Add(element);
    }

    /// <summary>
    /// A dark accent on a dark surface (each RGB sum under 200) is replaced with a fixed light
    /// blue. A missing accent brush becomes SteelBlue.
    /// </summary>
    private Color AccentScottColor()
    {
        var accent = BrushToScott(TryFindBrush("AccentBrush"), ScottPlot.Colors.SteelBlue);
        var bg = BackgroundColor();
        var bgSum = bg.R + bg.G + bg.B;
        var accentSum = accent.R + accent.G + accent.B;
        if (bgSum < 200 && accentSum < 200)
            return new Color(88, 166, 255);
        return accent;
    }

    /// <summary>
    /// Cycles through eight colours by modulo, so index 9 gives MediumSeaGreen.
    /// </summary>
    private static Color PaletteColor(int index)
    {
        ScottPlot.Color[] colors =
        [
            ScottPlot.Colors.SteelBlue,
            ScottPlot.Colors.MediumSeaGreen,
            ScottPlot.Colors.GoldenRod,
            ScottPlot.Colors.Coral,
            ScottPlot.Colors.MediumPurple,
            ScottPlot.Colors.CadetBlue,
            ScottPlot.Colors.Tomato,
            ScottPlot.Colors.DarkCyan
        ];
        return colors[index % colors.Length];
    }

    /// <summary>
    /// Uses 1024-based units: 1572864 gives "1.5 MB/s" and 2048 gives "2.0 KB/s".
    /// </summary>
    private static string FormatBytesPerSec(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024 * 1024)
            return $"{bytesPerSecond / (1024 * 1024):0.0} MB/s";
        if (bytesPerSecond >= 1024)
            return $"{bytesPerSecond / 1024:0.0} KB/s";
        return $"{bytesPerSecond:0} B/s";
    }

    /// <summary>
    /// Zero or negative sizes print "0" with no unit. 1536 gives "1.5 KB", and anything under 1024
    /// prints a grouped byte count such as "512 B".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes <= 0)
            return "0";
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes:N0} B";
    }

    /// <summary>
    /// Searches only application-level resources. It returns null when there is no application, the
    /// key is missing, the resource is not a Brush, or the lookup throws.
    /// </summary>
    private static System.Windows.Media.Brush? TryFindBrush(string key)
    {
        try
        {
            return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only solid brushes convert; gradient or other brushes, and null, return the fallback.
    /// Components are passed to the constructor in R, G, B, A order.
    /// </summary>
    private static Color BrushToScott(System.Windows.Media.Brush? brush, Color fallback)
    {
        if (brush is System.Windows.Media.SolidColorBrush solid)
        {
            var c = solid.Color;
            return new Color(c.R, c.G, c.B, c.A);
        }
        return fallback;
    }
}
