/*
 * Shows the end-of-batch summary for a ConversionResult and turns that result into a text log, a
 * history entry and an optional PDF report. The constructor does the persistence: it writes the
 * log under LocalApplicationData\ObviLix, fills the on-screen counters, then records a
 * ConversionSession, unless persistSession is false. Every figure shown or written is derived from
 * the same readonly fields set once in the constructor; totals are always recomputed as success +
 * failure + skipped. Saving a report asks for a path, then renders the PDF through QuestPDF on a
 * worker thread. During the render a progress dialog is shown and this window is disabled. The
 * compose helpers build header, content and footer, and FormatSize turns byte counts into the
 * KB/MB strings used by the log and reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObviLix.Core.Conversion;
using ObviLix.Core.History;
using ObviLix.Core.Localization;
using PmdConverter.Preview.Views;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ObviLix.App.Views;

public partial class ConversionCompleteDialog : Window
{
    /// <summary>
    /// Source of every count and file list used below. No separate total is stored; each consumer
    /// adds SuccessCount, FailureCount and SkippedCount itself.
    /// </summary>
    private readonly ConversionResult _result;
    /// <summary>
    /// May be null or empty. The log writer, the button-visibility test and the open-folder handler
    /// all check IsNullOrEmpty before using it; the history record stores it as given.
    /// </summary>
    private readonly string _outputFolder;
    private readonly OutputFormat _format;
    private readonly OutputMode _mode;
    /// <summary>
    /// Feeds the M:SS counter, the seconds figure in the log and reports, and the files-per-minute
    /// speed, which is shown as not available when TotalMinutes is zero.
    /// </summary>
    private readonly TimeSpan _elapsedTime;
    /// <summary>
    /// Fixed once in the constructor and opened later by ViewLogButton_Click. When persistSession
    /// is false nothing writes this path, so View Log reaches its not-found message unless a file
    /// of that name already exists.
    /// </summary>
    private readonly string _logFilePath;

    /// <summary>
    /// With persistSession false the dialog only displays the result: no log file is written and no
    /// history session is added. The counters and the folder button are still set up.
    /// </summary>
    public ConversionCompleteDialog(
        ConversionResult result,
        string outputFolder,
        OutputFormat format,
        OutputMode mode,
        TimeSpan elapsedTime,
        bool persistSession = true)
    {
        // Must run first, because UpdateStatistics and the ViewOutputFolderButton line below use
        // controls that InitializeComponent creates.
        InitializeComponent();

        _result = result;
        _outputFolder = outputFolder;
        _format = format;
        _mode = mode;
        _elapsedTime = elapsedTime;

        // Create log file path
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObviLix");
        
        // The directory is created even when persistSession is false. It has to exist before
        // WriteLog opens a StreamWriter in it.
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        // Timestamped to the second. Two dialogs created within the same second get the same path,
        // and the later StreamWriter replaces the earlier file.
        _logFilePath = Path.Combine(logDir, $"conversion_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

        if (persistSession)
            WriteLog();

        // Runs between the log and the history save. Each of the three steps reads only the
        // readonly fields, so none depends on another's output.
        UpdateStatistics();

        if (persistSession)
            SaveToHistory();

        // The button is shown only when three things hold: the mode is MirrorStructure, a folder
        // was given, and that folder exists at the moment the dialog is built.
        // OpenFolderButton_Click repeats the existence test when clicked.
        ViewOutputFolderButton.Visibility = _mode == OutputMode.MirrorStructure && 
            !string.IsNullOrEmpty(_outputFolder) && Directory.Exists(_outputFolder)
            ? Visibility.Visible 
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the four on-screen counters. Skipped files have no box of their own here; they appear
    /// only inside the total.
    /// </summary>
    private void UpdateStatistics()
    {
        // For example, 8 succeeded, 1 failed and 1 skipped gives 10 in TotalText.
        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;
        
        TotalText.Text = total.ToString();
        SuccessText.Text = _result.SuccessCount.ToString();
        FailedText.Text = _result.FailureCount.ToString();
        // Minutes are the truncated TotalMinutes and are not wrapped into hours. For example,
        // 125.4 s shows "2:05", and 3725 s shows "62:05".
        TimeText.Text = $"{(int)_elapsedTime.TotalMinutes}:{_elapsedTime.Seconds:D2}";
    }

    /// <summary>
    /// Builds one ConversionSession with a record per successful or failed file and hands it to
    /// ConversionHistoryService. Skipped files are counted but get no file record.
    /// </summary>
    private void SaveToHistory()
    {
        // Everything is inside a catch-all, so a mode-mapping exception or a failure in the
        // history service leaves no session and shows no message.
        try
        {
            // Produces fixed, unlocalized labels for the stored session, unlike the localized
            // modeText used in the reports. An unknown mode throws, and the catch below absorbs
            // that.
            var modeStr = _mode switch
            {
                OutputMode.InPlaceAlongside => "Alongside",
                OutputMode.InPlaceReplace => "Replace",
                OutputMode.MirrorStructure => "Export",
                _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
            };

            // Build file records
            var fileRecords = new List<ConversionFileRecord>();
            
            // Successful entries carry both sizes and a "success" status.
            foreach (var success in _result.SuccessfulFiles)
            {
                fileRecords.Add(new ConversionFileRecord
                {
                    SourcePath = success.SourceFile.FullPath,
                    SourceFileName = success.SourceFile.FileName,
                    OutputPath = success.OutputPath,
                    InputSize = success.SourceFile.FileSize,
                    OutputSize = success.OutputFileSize,
                    Status = "success"
                });
            }
            
            // Failed entries are tuples of source, intended output path and error text. Their
            // records get no OutputSize.
            foreach (var failed in _result.FailedFiles)
            {
                var (source, outputPath, error) = failed;
                fileRecords.Add(new ConversionFileRecord
                {
                    SourcePath = source.FullPath,
                    SourceFileName = source.FileName,
                    OutputPath = outputPath,
                    InputSize = source.FileSize,
                    Status = "failed",
                    Error = error
                });
            }

            // InputDirectory is taken from the first successful file, otherwise from the first
            // failed one. Only that one file decides it, so a batch drawn from several folders
            // records a single directory.
            var session = new ConversionSession
            {
                Formats = new List<string> { _format.GetDisplayName() },
                InputDirectory = _result.SuccessfulFiles.FirstOrDefault()?.SourceFile.Directory
                    ?? _result.FailedFiles.FirstOrDefault().Source?.Directory,
                OutputDirectory = _outputFolder,
                OutputMode = modeStr,
                TotalFiles = _result.SuccessCount + _result.FailureCount + _result.SkippedCount,
                SuccessCount = _result.SuccessCount,
                FailureCount = _result.FailureCount,
                SkippedCount = _result.SkippedCount,
                ElapsedSeconds = _elapsedTime.TotalSeconds,
                Files = fileRecords
            };

            // A new service instance is created for each save; nothing is kept on the dialog.
            var historyService = new ConversionHistoryService();
            historyService.AddSession(session);
        }
        catch
        {
            // Silently ignore history save errors
        }
    }

    /// <summary>
    /// Writes a plain-text log in this order: header lines, counts, then a section each for
    /// successful, failed and skipped files. All labels come from localized templates, and any I/O
    /// error is swallowed.
    /// </summary>
    private void WriteLog()
    {
        try
        {
            // The using declaration keeps the writer open to the end of the try block, so the file
            // is flushed and closed there even when a later line throws. The constructor used here
            // creates the file or overwrites it.
            using var writer = new StreamWriter(_logFilePath);
            writer.WriteLine(Strings.Get("complete.log.title"));
            writer.WriteLine(Strings.Format("complete.log.date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            // The format and mode are passed as enums, so their default string form is written.
            // The history uses GetDisplayName instead.
            writer.WriteLine(Strings.Format("complete.log.outputFormat", _format));
            writer.WriteLine(Strings.Format("complete.log.outputMode", _mode));
            if (!string.IsNullOrEmpty(_outputFolder))
            {
                writer.WriteLine(Strings.Format("complete.log.outputFolder", _outputFolder));
            }
            // TotalSeconds is passed raw as a double; the template decides how it is rounded.
            writer.WriteLine(Strings.Format("complete.log.processingTime", _elapsedTime.TotalSeconds));
            writer.WriteLine();
            // Same sum as the on-screen total, so the log and the dialog agree.
            writer.WriteLine(Strings.Format("complete.log.totalFiles", _result.SuccessCount + _result.FailureCount + _result.SkippedCount));
            writer.WriteLine(Strings.Format("complete.log.successful", _result.SuccessCount));
            writer.WriteLine(Strings.Format("complete.log.failed", _result.FailureCount));
            writer.WriteLine(Strings.Format("complete.log.skipped", _result.SkippedCount));
            writer.WriteLine();

            // Each section header is written only when its list has entries, so a batch with no
            // failures has no empty failed section.
            if (_result.SuccessfulFiles.Count > 0)
            {
                writer.WriteLine(Strings.Get("complete.log.successfulSection"));
                foreach (var success in _result.SuccessfulFiles)
                {
                    writer.WriteLine($"  {success.SourceFile.FileName}");
                    writer.WriteLine(Strings.Format("complete.log.inputLine", success.SourceFile.FullPath));
                    writer.WriteLine(Strings.Format("complete.log.outputLine", success.OutputPath));
                    writer.WriteLine(Strings.Format("complete.log.inputSizeLine", FormatSize(success.SourceFile.FileSize)));
                    writer.WriteLine(Strings.Format("complete.log.outputSizeLine", FormatSize(success.OutputFileSize)));
                    // A negative value means the output is smaller. For example, input 2,000,000
                    // bytes and output 1,500,000 gives (−500,000 / 2,000,000) × 100 = −25. A
                    // zero-byte input yields 0 rather than dividing by zero.
                    var changePercent = success.SourceFile.FileSize > 0
                        ? ((double)(success.OutputFileSize - success.SourceFile.FileSize) / success.SourceFile.FileSize) * 100.0
                        : 0;
                    writer.WriteLine(Strings.Format("complete.log.sizeChangeLine", changePercent));
                    writer.WriteLine();
                }
            }

            // Failed entries list the name, input path and error, with no sizes because no output
            // size is available.
            if (_result.FailedFiles.Count > 0)
            {
                writer.WriteLine(Strings.Get("complete.log.failedSection"));
                foreach (var failed in _result.FailedFiles)
                {
                    var (source, outputPath, error) = failed;
                    writer.WriteLine($"  {source.FileName}");
                    writer.WriteLine(Strings.Format("complete.log.inputLine", source.FullPath));
                    writer.WriteLine(Strings.Format("complete.log.errorLine", error));
                    writer.WriteLine();
                }
            }

            // Skipped entries get a single line each: the file name and the reason from the tuple.
            if (_result.SkippedFiles.Count > 0)
            {
                writer.WriteLine(Strings.Get("complete.log.skippedSection"));
                foreach (var skipped in _result.SkippedFiles)
                {
                    var (source, reason) = skipped;
                    writer.WriteLine(Strings.Format("complete.log.skippedFileLine", source.FileName, reason));
                }
            }
        }
        catch
        {
            // Silently ignore log write errors
        }
    }

    /// <summary>
    /// Sizes at or above 1 MiB are shown in MB; anything smaller, including zero, is shown in KB.
    /// For example, 1,572,864 bytes becomes 1.5 in the MB template, and 512 bytes becomes 0.5 in
    /// the KB template. Rounding is left to the localized template.
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes >= 1024 * 1024)
            return Strings.Format("common.sizeMb", bytes / (1024.0 * 1024.0));
        return Strings.Format("common.sizeKb", bytes / 1024.0);
    }

    /// <summary>
    ///     Drive the Save-Report flow from outside the window instead of the in-footer button.
    /// </summary>
    internal void PromptSavePdf() => _ = SaveReportAsync();

    /// <summary>
    /// Discarding the task lets the click return at once. Render failures are caught and reported
    /// inside SaveReportAsync.
    /// </summary>
    private void SaveReportButton_Click(object sender, RoutedEventArgs e) => _ = SaveReportAsync();

    /// <summary>
    /// Flow: ask for a target path; if confirmed, show the busy dialog and disable the window;
    /// render on a worker thread; then either offer to open the PDF or show the error. The busy
    /// dialog is closed and the window re-enabled in every case.
    /// </summary>
    private async Task SaveReportAsync()
    {
            // The suggested name is timestamped to the second and the dialog starts in the user's
            // Documents folder.
            var dialog = new SaveReportDialog
            {
                // A dialog that was never shown (PromptSavePdf) can't own a window; its owner does.
                Owner = IsLoaded ? this : Owner,
                DefaultFileName = $"HEIC_Conversion_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // Dismissing the dialog or returning an empty path ends the method without rendering
            // anything.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedFilePath))
            {
                // Captured in a local so the worker lambda uses this exact path.
                var filePath = dialog.SelectedFilePath;

                // QuestPDF generation is CPU-bound (PDF construction + image
                // embedding) and visibly stalls the UI thread on a large
                // batch-report — blocking input for tens of seconds. Show a
                // busy dialog and run the actual render on a worker thread so
                // the window stays responsive.
                App.EnsurePreviewConfigured();
                // The same localized string is used for both the title and the message. The
                // EnsurePreviewConfigured call above runs before this library dialog is created.
                var busy = LibraryProgressDialog.Show(this,
                    Strings.Get("complete.savingReport"),
                    Strings.Get("complete.savingReport"));

                // Disable the parent so the user can't drive the conversion
                // window while a multi-second PDF render is in flight — e.g.
                // clicking PDF again would start a second overlapping render.
                var wasEnabled = IsEnabled;
                // The previous value is restored in finally, rather than setting true, so a window
                // that was already disabled stays disabled.
                IsEnabled = false;

                try
                {
                    // ConfigureAwait(true) resumes on the UI thread. The lines after this touch
                    // the busy dialog and IsEnabled and open message boxes, all of which need the
                    // dispatcher thread. GeneratePdfReport reads only the readonly fields and
                    // localized strings, not WPF controls.
                    await Task.Run(() => GeneratePdfReport(filePath)).ConfigureAwait(true);

                    // Bail silently if the user clicked Cancel mid-run — output
                    // may be partial but we don't want to pop "report saved" on
                    // top of their cancellation.
                    if (busy.CancellationToken.IsCancellationRequested) return;

                    // Confirm returns true for the open button. The file is then handed to the
                    // shell, which opens it in the default PDF viewer.
                    if (LibraryMessageDialog.Confirm(this,
                            Strings.Get("complete.reportSavedTitle"),
                            Strings.Get("complete.reportSavedBody"),
                            Strings.Get("complete.open"),
                            Strings.Get("common.close")))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported only when the user has not cancelled, and only the
                    // exception message is shown.
                    if (!busy.CancellationToken.IsCancellationRequested)
                        LibraryMessageDialog.ShowInfo(this,
                            Strings.Get("common.error"),
                            Strings.Format("complete.saveReportFailed", ex.Message));
                }
                finally
                {
                    // Close the in-place LibraryProgressDialog.
                    try { busy.Close(); } catch { /* already closed */ }
                    // Runs after the busy dialog is closed, whether the render succeeded, failed
                    // or was cancelled.
                    IsEnabled = wasEnabled;
                }
            }
    }

    /// <summary>
    /// Builds a small modal "report saved" prompt entirely in code and returns true only when Yes
    /// is clicked. Closing it any other way leaves DialogResult false or null, which also returns
    /// false. FindResource throws if any of the named brushes is missing from the resource lookup.
    /// </summary>
    private bool ShowReportSavedDialog(string filePath)
    {
        // In WPF, AllowsTransparency requires WindowStyle.None, so the two are set together. With
        // a transparent background the window has no chrome, and only the border below is visible.
        var dialog = new Window
        {
            Title = Strings.Get("complete.reportSavedTitle"),
            Width = 380,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false
        };

        // The rounded border provides the visible background and outline that the transparent
        // window lacks.
        var mainBorder = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(12),
            Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(30, 25, 30, 25)
        };

        // Three auto-height rows hold the header, the message and the buttons, from top to bottom.
        var grid = new System.Windows.Controls.Grid();
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var headerPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 15)
        };
        headerPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "📊",
            FontSize = 22,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });
        // The title uses a fixed green rather than a theme brush, unlike the other text.
        headerPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Strings.Get("complete.reportSavedTitle"),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        System.Windows.Controls.Grid.SetRow(headerPanel, 0);
        grid.Children.Add(headerPanel);

        var messageText = new System.Windows.Controls.TextBlock
        {
            Text = Strings.Get("complete.reportSavedPrompt"),
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20),
            FontSize = 13
        };
        System.Windows.Controls.Grid.SetRow(messageText, 1);
        grid.Children.Add(messageText);

        var buttonPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        var yesButton = new System.Windows.Controls.Button
        {
            Content = Strings.Get("common.yes"),
            Padding = new Thickness(30, 10, 30, 10),
            Margin = new Thickness(0, 0, 12, 0),
            Background = (System.Windows.Media.Brush)FindResource("ButtonBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush")
        };
        // Setting DialogResult on a modal window is what makes ShowDialog return true.
        yesButton.Click += (s, args) => { dialog.DialogResult = true; dialog.Close(); };

        var noButton = new System.Windows.Controls.Button
        {
            Content = Strings.Get("common.no"),
            Padding = new Thickness(30, 10, 30, 10),
            Background = (System.Windows.Media.Brush)FindResource("ButtonBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush")
        };
        // Sets DialogResult false, so ShowDialog returns false.
        noButton.Click += (s, args) => { dialog.DialogResult = false; dialog.Close(); };

        buttonPanel.Children.Add(yesButton);
        buttonPanel.Children.Add(noButton);
        System.Windows.Controls.Grid.SetRow(buttonPanel, 2);
        grid.Children.Add(buttonPanel);

        mainBorder.Child = grid;
        dialog.Content = mainBorder;

        // A null result, for example from a window closed without either button, also counts as
        // false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Runs on a worker thread from SaveReportAsync. It computes the aggregate figures once, passes
    /// them into ComposeContent, and lets QuestPDF lay out a single A4 page template with header,
    /// content and footer, then writes the PDF to filePath.
    /// </summary>
    private void GeneratePdfReport(string filePath)
    {
        // This is a process-wide QuestPDF setting and is assigned before any document is built.
        QuestPDF.Settings.License = LicenseType.Professional;

        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;

        // Both totals cover successful files only, since failed ones have no output size. For
        // example, 10 MB in and 7 MB out gives a sizeChange of −30.
        var totalInputSize = _result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
        var totalOutputSize = _result.SuccessfulFiles.Sum(f => f.OutputFileSize);
        var sizeChange = totalInputSize > 0 ? ((double)(totalOutputSize - totalInputSize) / totalInputSize) * 100 : 0;

        // The same mapping as in SaveToHistory, but with localized labels for display.
        var modeText = _mode switch
        {
            OutputMode.InPlaceAlongside => Strings.Get("complete.modeAlongside"),
            OutputMode.InPlaceReplace => Strings.Get("complete.modeReplace"),
            OutputMode.MirrorStructure => Strings.Get("complete.modeExport"),
            _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
        };

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10).FontColor(Colors.Grey.Darken3));

                // ComposeHeader and ComposeFooter are passed as method groups; the content needs a
                // lambda to supply the precomputed figures.
                page.Header().Element(ComposeHeader);
                page.Content().Element(c => ComposeContent(c, total, totalInputSize, totalOutputSize, sizeChange, modeText));
                page.Footer().Element(ComposeFooter);
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// A left column holds the fixed product title and localized subtitle. A 100-point right column
    /// holds the render date and time, each read from the clock separately.
    /// </summary>
    private void ComposeHeader(IContainer container)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(column =>
            {
                column.Item().Text("HEIC Converter").FontSize(24).Bold().FontColor(Colors.Blue.Medium);
                column.Item().Text(Strings.Get("complete.report.subtitle")).FontSize(12).FontColor(Colors.Grey.Medium);
            });

            row.ConstantItem(100).AlignRight().Column(column =>
            {
                column.Item().Text(DateTime.Now.ToString("yyyy-MM-dd")).FontColor(Colors.Grey.Medium);
                column.Item().Text(DateTime.Now.ToString("HH:mm:ss")).FontColor(Colors.Grey.Medium);
            });
        });
    }

    /// <summary>
    /// Lays out the sections in order: summary, statistics boxes, proportion bar and labels, size
    /// boxes, the successful-file table and the failed-file table. The two tables are added only
    /// when their lists are non-empty.
    /// </summary>
    private void ComposeContent(IContainer container, int total, long totalInputSize, long totalOutputSize, double sizeChange, string modeText)
    {
        container.PaddingVertical(20).Column(column =>
        {
            column.Spacing(15);

            // Summary
            column.Item().Text(Strings.Get("complete.report.summary")).FontSize(14).Bold();
            column.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(15).Column(summaryCol =>
            {
                summaryCol.Spacing(8);

                // Uses the upper-cased enum name, not the display name used in the history.
                ComposeSummaryRow(summaryCol, Strings.Get("complete.report.outputFormat"), _format.ToString().ToUpper());
                ComposeSummaryRow(summaryCol, Strings.Get("complete.report.outputLocation"), modeText);
                ComposeSummaryRow(summaryCol, Strings.Get("complete.report.processingTime"), Strings.Format("complete.report.seconds", _elapsedTime.TotalSeconds));
                // For example, 120 files in 1.5 minutes gives 80 files per minute. A zero elapsed
                // time shows the n/a text instead of dividing by zero.
                var speed = _elapsedTime.TotalMinutes > 0
                    ? Strings.Format("complete.report.filesPerMin", total / _elapsedTime.TotalMinutes)
                    : Strings.Get("complete.report.na");
                ComposeSummaryRow(summaryCol, Strings.Get("complete.report.processingSpeed"), speed);
            });

            // Statistics
            column.Item().PaddingTop(10).Text(Strings.Get("complete.report.statistics")).FontSize(14).Bold();

            // Four equal-width boxes separated by fixed 10-point gaps.
            column.Item().Row(row =>
            {
                row.RelativeItem().Element(c => ComposeStatBox(c, total.ToString(), Strings.Get("complete.report.totalFiles"), Colors.Blue.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.SuccessCount.ToString(), Strings.Get("complete.report.successful"), Colors.Green.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.FailureCount.ToString(), Strings.Get("complete.report.failed"), Colors.Red.Medium));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeStatBox(c, _result.SkippedCount.ToString(), Strings.Get("complete.report.skipped"), Colors.Orange.Medium));
            });

            // With a zero total this is 0, and so are the failed and skipped percentages below.
            var successPercent = total > 0 ? (_result.SuccessCount / (double)total) * 100 : 0;

            // Progress bar
            column.Item().PaddingTop(5).Height(20).Row(row =>
            {
                // Segment widths are relative weights. For example, 8 succeeded, 1 failed and 1
                // skipped gives weights 80, 10 and 10. The success segment is always added; the
                // red and orange segments are added only when their counts are positive.
                row.RelativeItem((float)successPercent).Background(Colors.Green.Lighten2);
                if (_result.FailureCount > 0)
                {
                    var failPercent = (_result.FailureCount / (double)total) * 100;
                    row.RelativeItem((float)failPercent).Background(Colors.Red.Lighten2);
                }
                if (_result.SkippedCount > 0)
                {
                    var skipPercent = (_result.SkippedCount / (double)total) * 100;
                    row.RelativeItem((float)skipPercent).Background(Colors.Orange.Lighten2);
                }
            });

            // The three percentage labels sit left, centre and right under the bar.
            column.Item().Row(row =>
            {
                row.RelativeItem().Text(Strings.Format("complete.report.percentSuccess", successPercent)).FontSize(9).FontColor(Colors.Green.Medium);
                row.RelativeItem().AlignCenter().Text(Strings.Format("complete.report.percentFailed", total > 0 ? (_result.FailureCount / (double)total) * 100 : 0)).FontSize(9).FontColor(Colors.Red.Medium);
                row.RelativeItem().AlignRight().Text(Strings.Format("complete.report.percentSkipped", total > 0 ? (_result.SkippedCount / (double)total) * 100 : 0)).FontSize(9).FontColor(Colors.Orange.Medium);
            });

            // Size Summary
            column.Item().PaddingTop(10).Text(Strings.Get("complete.report.sizeSummary")).FontSize(14).Bold();

            column.Item().Row(row =>
            {
                row.RelativeItem().Element(c => ComposeSizeBox(c, Strings.Get("complete.report.totalInputSize"), FormatSize(totalInputSize), Colors.Grey.Darken3));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeSizeBox(c, Strings.Get("complete.report.totalOutputSize"), FormatSize(totalOutputSize), Colors.Grey.Darken3));
                row.ConstantItem(10);
                // The format puts a plus sign on growth and a minus sign on shrinkage, and shows
                // plain 0 for no change; for example, −30.04 becomes "-30.0%". Shrinkage is green;
                // growth and zero are red.
                row.RelativeItem().Element(c => ComposeSizeBox(c, Strings.Get("complete.report.sizeChange"), $"{sizeChange:+0.0;-0.0;0}%", sizeChange < 0 ? Colors.Green.Medium : Colors.Red.Medium));
            });

            // Successful conversions table
            if (_result.SuccessfulFiles.Count > 0)
            {
                // The heading shows SuccessCount, while the table below shows at most 50 rows.
                column.Item().PaddingTop(15).Text(Strings.Format("complete.report.successfulConversions", _result.SuccessCount)).FontSize(14).Bold();

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Columns for source, output, input size, output size and change, in a
                        // 3:3:1:1:1 width ratio.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(Strings.Get("complete.report.colSourceFile")).FontSize(9).Bold();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(Strings.Get("complete.report.colOutputFile")).FontSize(9).Bold();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(Strings.Get("complete.report.colInput")).FontSize(9).Bold();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(Strings.Get("complete.report.colOutput")).FontSize(9).Bold();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text(Strings.Get("complete.report.colChange")).FontSize(9).Bold();
                    });

                    // Only the first 50 files get rows. For example, 73 successful files produce
                    // 50 rows and a note giving 23 more.
                    foreach (var success in _result.SuccessfulFiles.Take(50)) // Limit to 50 for PDF
                    {
                        // Same per-file formula as the log, shown here to whole percent. A
                        // zero-byte input gives 0.
                        var change = success.SourceFile.FileSize > 0
                            ? ((double)(success.OutputFileSize - success.SourceFile.FileSize) / success.SourceFile.FileSize) * 100
                            : 0;

                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(success.SourceFile.FileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(success.OutputFileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(FormatSize(success.SourceFile.FileSize)).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(FormatSize(success.OutputFileSize)).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text($"{change:+0;-0;0}%").FontSize(8).FontColor(change < 0 ? Colors.Green.Medium : Colors.Red.Medium);
                    }

                    // ColumnSpan(5) makes the note span the full table width.
                    if (_result.SuccessfulFiles.Count > 50)
                    {
                        table.Cell().ColumnSpan(5).Padding(5).Text(Strings.Format("complete.report.andMoreFiles", _result.SuccessfulFiles.Count - 50)).FontSize(8).Italic().FontColor(Colors.Grey.Medium);
                    }
                });
            }

            // Failed conversions table
            if (_result.FailedFiles.Count > 0)
            {
                // Unlike the successful table, every failed file gets a row.
                column.Item().PaddingTop(15).Text(Strings.Format("complete.report.failedConversions", _result.FailureCount)).FontSize(14).Bold().FontColor(Colors.Red.Medium);

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Source name and error text, in a 2:3 width ratio.
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(3);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(Colors.Red.Lighten4).Padding(5).Text(Strings.Get("complete.report.colSourceFile")).FontSize(9).Bold();
                        header.Cell().Background(Colors.Red.Lighten4).Padding(5).Text(Strings.Get("complete.report.colError")).FontSize(9).Bold();
                    });

                    foreach (var failed in _result.FailedFiles)
                    {
                        // The intended output path is discarded; only the name and the error are
                        // shown.
                        var (source, _, error) = failed;
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(source.FileName).FontSize(8);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(error).FontSize(8).FontColor(Colors.Red.Medium);
                    }
                });
            }
        });
    }

    /// <summary>
    /// The label takes a fixed 150-point column and the bold value fills the rest of the row.
    /// </summary>
    private void ComposeSummaryRow(ColumnDescriptor column, string label, string value)
    {
        column.Item().Row(row =>
        {
            row.ConstantItem(150).Text(label).FontColor(Colors.Grey.Medium);
            row.RelativeItem().Text(value).Bold();
        });
    }

    /// <summary>
    /// The color is a QuestPDF color string, such as Colors.Green.Medium, supplied by the caller.
    /// </summary>
    private void ComposeStatBox(IContainer container, string value, string label, string color)
    {
        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(15).Column(column =>
        {
            column.Item().AlignCenter().Text(value).FontSize(28).Bold().FontColor(color);
            column.Item().AlignCenter().Text(label).FontSize(9).FontColor(Colors.Grey.Medium);
        });
    }

    /// <summary>
    /// Label above, large value below. The caller picks the value color, which is how the
    /// size-change box turns green or red.
    /// </summary>
    private void ComposeSizeBox(IContainer container, string label, string value, string color)
    {
        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(12).Column(column =>
        {
            column.Item().Text(label).FontSize(9).FontColor(Colors.Grey.Medium);
            column.Item().PaddingTop(5).Text(value).FontSize(18).Bold().FontColor(color);
        });
    }

    /// <summary>
    /// The version is the entry assembly's major.minor.build. A fixed fallback string is used when
    /// there is no entry assembly or no version. The right side shows the current page and total
    /// pages, which QuestPDF fills in at layout time.
    /// </summary>
    private void ComposeFooter(IContainer container)
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "6.3.1";

        container.PaddingTop(10).BorderTop(1).BorderColor(Colors.Grey.Lighten2).Row(row =>
        {
            row.RelativeItem().Text(Strings.Format("complete.report.generatedBy", version)).FontSize(9).FontColor(Colors.Grey.Medium);
            row.RelativeItem().AlignRight().Text(x =>
            {
                x.Span(Strings.Get("complete.report.page")).FontSize(9).FontColor(Colors.Grey.Medium);
                x.CurrentPageNumber().FontSize(9).FontColor(Colors.Grey.Medium);
                x.Span(" / ").FontSize(9).FontColor(Colors.Grey.Medium);
                x.TotalPages().FontSize(9).FontColor(Colors.Grey.Medium);
            });
        });
    }

    /// <summary>
    /// Builds the same report as a single self-contained HTML string and writes it in one call. It
    /// reuses FormatSize and the same templates, adds a MB-per-minute figure, and lists every
    /// successful file with no 50-row cap.
    /// </summary>
    private void GenerateHtmlReport(string filePath)
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "6.3.1";
        
        var total = _result.SuccessCount + _result.FailureCount + _result.SkippedCount;
        var totalInputSize = _result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
        var totalOutputSize = _result.SuccessfulFiles.Sum(f => f.OutputFileSize);
        var sizeChange = totalInputSize > 0 ? ((double)(totalOutputSize - totalInputSize) / totalInputSize) * 100 : 0;
        
        var successPercent = total > 0 ? (_result.SuccessCount / (double)total) * 100 : 0;
        // Computed here, unlike the PDF path, because the HTML labels need all three values.
        var failPercent = total > 0 ? (_result.FailureCount / (double)total) * 100 : 0;
        var skipPercent = total > 0 ? (_result.SkippedCount / (double)total) * 100 : 0;

        var modeText = _mode switch
        {
            OutputMode.InPlaceAlongside => Strings.Get("complete.modeAlongside"),
            OutputMode.InPlaceReplace => Strings.Get("complete.modeReplace"),
            OutputMode.MirrorStructure => Strings.Get("complete.modeExport"),
            _ => throw new ArgumentOutOfRangeException(nameof(_mode), _mode, null)
        };

        // For example, 120 files totalling 600 MiB in 2 minutes gives 60 files per minute and 300
        // MB per minute. The MB figure is based on input size of successful files only.
        var speedText = _elapsedTime.TotalMinutes > 0
            ? Strings.Format("complete.report.speedDetailed", total / _elapsedTime.TotalMinutes, totalInputSize / (1024.0 * 1024.0) / _elapsedTime.TotalMinutes)
            : Strings.Get("complete.report.na");

        // An interpolated verbatim string, so CSS braces are doubled to stay literal and attribute
        // quotes are doubled to stay inside the string.
        var html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>{Strings.Get("complete.report.htmlTitle")}</title>
    <style>
        body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Oxygen, Ubuntu, sans-serif; margin: 40px; color: #333; }}
        .header {{ display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 30px; }}
        .title {{ color: #1E88E5; font-size: 28px; font-weight: bold; margin: 0; }}
        .subtitle {{ color: #666; font-size: 14px; margin-top: 5px; }}
        .date {{ color: #666; text-align: right; }}
        h2 {{ color: #333; font-size: 18px; margin-top: 30px; margin-bottom: 15px; }}
        .summary-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; margin-bottom: 20px; }}
        .summary-row {{ display: flex; margin-bottom: 10px; }}
        .summary-label {{ width: 200px; color: #666; }}
        .summary-value {{ font-weight: 500; }}
        .stats-grid {{ display: grid; grid-template-columns: repeat(4, 1fr); gap: 15px; margin-bottom: 20px; }}
        .stat-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; text-align: center; }}
        .stat-value {{ font-size: 32px; font-weight: bold; }}
        .stat-value.blue {{ color: #1E88E5; }}
        .stat-value.green {{ color: #4ade80; }}
        .stat-value.red {{ color: #f87171; }}
        .stat-value.orange {{ color: #fb923c; }}
        .stat-label {{ color: #666; font-size: 12px; margin-top: 5px; }}
        .progress-bar {{ height: 20px; background: #eee; border-radius: 4px; overflow: hidden; margin-bottom: 10px; }}
        .progress-fill {{ height: 100%; background: #4ade80; }}
        .progress-labels {{ display: flex; justify-content: space-between; font-size: 12px; }}
        .progress-labels .green {{ color: #4ade80; }}
        .progress-labels .red {{ color: #f87171; }}
        .progress-labels .orange {{ color: #fb923c; }}
        .size-grid {{ display: grid; grid-template-columns: repeat(3, 1fr); gap: 15px; margin-bottom: 20px; }}
        .size-box {{ border: 1px solid #ddd; border-radius: 8px; padding: 20px; }}
        .size-label {{ color: #666; font-size: 12px; }}
        .size-value {{ font-size: 24px; font-weight: bold; margin-top: 5px; }}
        .size-value.change {{ color: {(sizeChange < 0 ? "#4ade80" : "#f87171")}; }}
        table {{ width: 100%; border-collapse: collapse; margin-top: 15px; }}
        th, td {{ padding: 12px; text-align: left; border-bottom: 1px solid #eee; }}
        th {{ background: #f8f9fa; font-weight: 600; font-size: 12px; color: #666; }}
        .change-positive {{ color: #f87171; }}
        .change-negative {{ color: #4ade80; }}
        .footer {{ margin-top: 40px; padding-top: 20px; border-top: 1px solid #eee; color: #999; font-size: 12px; display: flex; justify-content: space-between; }}
    </style>
</head>
<body>
    <div class=""header"">
        <div>
            <h1 class=""title"">HEIC Converter</h1>
            <div class=""subtitle"">{Strings.Get("complete.report.subtitle")}</div>
        </div>
        <div class=""date"">{DateTime.Now:yyyy-MM-dd}<br/>{DateTime.Now:HH:mm:ss}</div>
    </div>
    
    <h2>{Strings.Get("complete.report.summary")}</h2>
    <div class=""summary-box"">
        <div class=""summary-row""><div class=""summary-label"">{Strings.Get("complete.report.outputFormat")}</div><div class=""summary-value"">{_format.ToString().ToUpper()}</div></div>
        <div class=""summary-row""><div class=""summary-label"">{Strings.Get("complete.report.outputLocation")}</div><div class=""summary-value"">{modeText}</div></div>
        <div class=""summary-row""><div class=""summary-label"">{Strings.Get("complete.report.processingTime")}</div><div class=""summary-value"">{Strings.Format("complete.report.seconds", _elapsedTime.TotalSeconds)}</div></div>
        <div class=""summary-row""><div class=""summary-label"">{Strings.Get("complete.report.processingSpeed")}</div><div class=""summary-value"">{speedText}</div></div>
    </div>
    
    <h2>{Strings.Get("complete.report.statistics")}</h2>
    <div class=""stats-grid"">
        <div class=""stat-box""><div class=""stat-value blue"">{total}</div><div class=""stat-label"">{Strings.Get("complete.report.totalFiles")}</div></div>
        <div class=""stat-box""><div class=""stat-value green"">{_result.SuccessCount}</div><div class=""stat-label"">{Strings.Get("complete.report.successful")}</div></div>
        <div class=""stat-box""><div class=""stat-value red"">{_result.FailureCount}</div><div class=""stat-label"">{Strings.Get("complete.report.failed")}</div></div>
        <div class=""stat-box""><div class=""stat-value orange"">{_result.SkippedCount}</div><div class=""stat-label"">{Strings.Get("complete.report.skipped")}</div></div>
    </div>
    
    <div class=""progress-bar""><div class=""progress-fill"" style=""width: {successPercent}%""></div></div>
    <div class=""progress-labels"">
        <span class=""green"">{Strings.Format("complete.report.percentSuccess", successPercent)}</span>
        <span class=""red"">{Strings.Format("complete.report.percentFailed", failPercent)}</span>
        <span class=""orange"">{Strings.Format("complete.report.percentSkipped", skipPercent)}</span>
    </div>
    
    <h2>{Strings.Get("complete.report.sizeSummary")}</h2>
    <div class=""size-grid"">
        <div class=""size-box""><div class=""size-label"">{Strings.Get("complete.report.totalInputSize")}</div><div class=""size-value"">{FormatSize(totalInputSize)}</div></div>
        <div class=""size-box""><div class=""size-label"">{Strings.Get("complete.report.totalOutputSize")}</div><div class=""size-value"">{FormatSize(totalOutputSize)}</div></div>
        <div class=""size-box""><div class=""size-label"">{Strings.Get("complete.report.sizeChange")}</div><div class=""size-value change"">{sizeChange:+0.0;-0.0;0}%</div></div>
    </div>
    
    {(_result.SuccessfulFiles.Count > 0 ? GenerateSuccessfulTable() : "")}
    {(_result.FailedFiles.Count > 0 ? GenerateFailedTable() : "")}
    
    <div class=""footer"">
        <span>{Strings.Format("complete.report.generatedBy", version)}</span>
        <span>1 / 1</span>
    </div>
</body>
</html>";

        // WriteAllText overwrites any existing file and writes UTF-8, matching the charset
        // declared in the page head.
        File.WriteAllText(filePath, html);
    }

    /// <summary>
    /// Builds one table row per successful file, joined with newlines. A negative change gets the
    /// green class; zero or positive gets the red class, matching the PDF colors.
    /// </summary>
    private string GenerateSuccessfulTable()
    {
        var rows = string.Join("\n", _result.SuccessfulFiles.Select(f =>
        {
            var change = f.SourceFile.FileSize > 0
                ? ((double)(f.OutputFileSize - f.SourceFile.FileSize) / f.SourceFile.FileSize) * 100
                : 0;
            var changeClass = change < 0 ? "change-negative" : "change-positive";
            return $@"<tr>
                <td>{f.SourceFile.FileName}</td>
                <td>{f.OutputFileName}</td>
                <td>{FormatSize(f.SourceFile.FileSize)}</td>
                <td>{FormatSize(f.OutputFileSize)}</td>
                <td class=""{changeClass}"">{change:+0;-0;0}%</td>
            </tr>";
        }));

        return $@"<h2>{Strings.Format("complete.report.successfulConversions", _result.SuccessCount)}</h2>
        <table>
            <tr><th>{Strings.Get("complete.report.colSourceFile")}</th><th>{Strings.Get("complete.report.colOutputFile")}</th><th>{Strings.Get("complete.report.colInput")}</th><th>{Strings.Get("complete.report.colOutput")}</th><th>{Strings.Get("complete.report.colChange")}</th></tr>
            {rows}
        </table>";
    }

    /// <summary>
    /// Builds one row per failed file; the error text is styled red inline rather than through a
    /// CSS class.
    /// </summary>
    private string GenerateFailedTable()
    {
        var rows = string.Join("\n", _result.FailedFiles.Select(f =>
        {
            return $@"<tr><td>{f.Source.FileName}</td><td style=""color: #f87171"">{f.Error}</td></tr>";
        }));

        return $@"<h2 style=""color: #f87171"">{Strings.Format("complete.report.failedConversions", _result.FailureCount)}</h2>
        <table>
            <tr><th>{Strings.Get("complete.report.colSourceFile")}</th><th>{Strings.Get("complete.report.colError")}</th></tr>
            {rows}
        </table>";
    }

    /// <summary>
    /// Opens the log through the shell's default handler, or shows a warning when the file is
    /// absent. Any failure to launch it is shown as an error message.
    /// </summary>
    private void ViewLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(_logFilePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _logFilePath,
                    UseShellExecute = true
                });
            }
            else
            {
                MessageBox.Show(
                    Strings.Get("complete.logNotFound"),
                    Strings.Get("common.error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Strings.Format("complete.openLogFailed", ex.Message),
                Strings.Get("common.error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the folder through the shell only when it is set and still exists. Any launch failure
    /// is swallowed, with no message.
    /// </summary>
    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(_outputFolder) && Directory.Exists(_outputFolder))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _outputFolder,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            // Silently ignore errors opening folder
        }
    }

    /// <summary>
    /// Only closes the window; the log and history were already written in the constructor.
    /// </summary>
    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
