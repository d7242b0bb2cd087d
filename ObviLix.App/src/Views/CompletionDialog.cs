/*
 * Shows the conversion-complete screen after a batch finishes and handles the work around it. Show
 * first writes the batch to conversion history. It then builds a summary of counts and byte totals
 * and wires a set of host callbacks: feedback, open folder, PDF and CSV export, Standard and Plus
 * purchase or key entry, and hiding offers. It passes both to
 * ConversionLibraryHost.ShowCompletion. Entitlement flags on App decide which purchase callbacks
 * are null and which banner and button texts appear. CSV export writes its file on a worker thread
 * behind a progress dialog while the owner window is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Threading.Tasks;
using PmdConverter.Preview;
using PmdConverter.Preview.Views;
using ObviLix.App.Purchasing;
using ObviLix.Core.Conversion;
using ObviLix.Core.History;
using ObviLix.Core.Licensing;
using ObviLix.Core.Localization;

namespace ObviLix.App.Views;

/// <summary>
/// Built-in Conversion Complete experience for HEIC Converter.
/// </summary>
public static class CompletionDialog
{
    /// <summary>
    /// Returns whatever ConversionLibraryHost.ShowCompletion returns. History recording, building
    /// the callbacks and remembering the batch all happen before the screen opens, in that order.
    /// </summary>
    public static bool? Show(
        System.Windows.Window owner,
        ConversionResult result,
        TimeSpan elapsed,
        string outputFolder,
        OutputFormat format = OutputFormat.Jpg,
        OutputMode mode = OutputMode.InPlaceAlongside,
        int trialSkippedCount = 0)
    {
        App.EnsurePreviewConfigured();
        RecordHistory(result, elapsed, outputFolder, format, mode);

        // The total counts skipped files as well, so 8 succeeded, 1 failed and 2 skipped gives 11.
        var total = result.SuccessCount + result.FailureCount + result.SkippedCount;
        // Byte totals come only from successful files, so the input and output sizes compare the
        // same set of files. Failed and skipped sources add nothing here.
        var input = result.SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
        var output = result.SuccessfulFiles.Sum(f => f.OutputFileSize);
        var summary = new ConversionCompleteSummary
        {
            TotalCount = total,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            SkippedCount = result.SkippedCount,
            Elapsed = elapsed,
            InputBytes = input,
            OutputBytes = output,
            OutputFolder = outputFolder,
            SuccessfulOutputPaths = result.SuccessfulFiles.Select(f => f.OutputPath).ToList()
        };

        // Each purchase or key-entry callback is null when its entitlement is already held.
        // Otherwise it returns the entitlement flag read again after the purchase or key window
        // finishes, so the caller learns whether the flag is now set.
        var actions = new ConversionCompleteHostActions
        {
            LeaveReview = () => new FeedbackWindow { Owner = owner }.ShowDialog(),
            ViewOutputFolder = () =>
            {
                // An empty or missing output folder does nothing, and any failure to start
                // Explorer is swallowed.
                if (!string.IsNullOrEmpty(outputFolder) && Directory.Exists(outputFolder))
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", outputFolder); }
                    catch { /* ignore */ }
                }
            },
            SavePdfReport = () =>
            {
                // A ConversionCompleteDialog is built from the same result, folder, format, mode
                // and elapsed time only to use its PDF save prompt. Owner is set so the prompt is
                // parented to the calling window.
                new ConversionCompleteDialog(result, outputFolder, format, mode, elapsed, false)
                {
                    Owner = owner
                }.PromptSavePdf();
            },
            SaveCsv = () => SaveCsv(owner, result),
            PlusMarketingUrl = PlusUpsellWindow.MarketingUrl,
            PlusPromoVideoPath = ResolvePlusPromoVideoPath(),
            PlusPriceDisplay = PmdConverter.Purchasing.PurchaseFlow.PlusPriceDisplayForEntitlement(App.HasStandardEntitlement),
            BuyPlusAsync = App.HasPlusEntitlement
                ? null
                : async dialogOwner =>
                {
                    // ConfigureAwait(true) resumes on the UI thread, so the entitlement is read
                    // and returned on the dispatcher once checkout completes.
                    await MainWindow.OpenPlusCheckoutAsync(dialogOwner).ConfigureAwait(true);
                    return App.HasPlusEntitlement;
                },
            EnterPlusKey = App.HasPlusEntitlement
                ? null
                : dialogOwner =>
                {
                    // ShowDialog blocks until the license window closes, so the flag read on the
                    // next line reflects any key entered there.
                    new LicenseWindow { Owner = dialogOwner }.ShowDialog();
                    return App.HasPlusEntitlement;
                },
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            StandardBuyButtonText = PmdConverter.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice,
            BuyStandardLicenseAsync = App.HasStandardEntitlement
                ? null
                : async dialogOwner =>
                {
                    // The store purchase routine is passed in as a delegate, and the awaited
                    // upgrade flow finishes before the Standard flag is checked again.
                    await PmdConverter.Purchasing.PurchaseFlow.StartUpgradeAsync(
                        dialogOwner,
                        AppPurchaseSetup.RunStorePurchaseAsync,
                        true).ConfigureAwait(true);
                    return App.HasStandardEntitlement;
                },
            GetPurchaseCtas = () => BuildPurchaseCtas(trialSkippedCount),
            HideUnentitledLibraryMarketing = () => PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            ShowHideOffersButton = () => PurchaseChromeSettings.CanCollapse && !PurchaseChromeSettings.ShouldHideUnentitledMarketing,
            HideOffers = () =>
            {
                // Hiding offers is a no-op unless collapsing is allowed. When it is allowed, the
                // collapsed flag is set first so the main window's trial banner refresh sees the
                // new state.
                if (!PurchaseChromeSettings.CanCollapse)
                {
                    return;
                }

                PurchaseChromeSettings.IsCollapsed = true;
                if (owner is MainWindow main)
                {
                    main.UpdateTrialBanner();
                }
            },
            EnterStandardLicenseKey = dialogOwner =>
            {
                new LicenseWindow { Owner = owner }.ShowDialog();
            }
        };

        // The batch is stored and the Recent strip refreshed before the completion screen opens,
        // so the recents already include this batch while it is shown.
        RememberBatchAndRefreshRecents(owner, summary);

        var resources = System.Windows.Application.Current.Resources;
        // The original AccentBrush resource is kept so it can be put back. LinkBrush replaces it
        // only while the completion screen is showing.
        var previousAccent = resources["AccentBrush"];
        try
        {
            // If LinkBrush is missing or is not a Brush, the accent is left unchanged.
            if (resources["LinkBrush"] is System.Windows.Media.Brush linkBrush)
            {
                resources["AccentBrush"] = linkBrush;
            }

            return ConversionLibraryHost.ShowCompletion(owner, summary, actions);
        }
        finally
        {
            // Restoring in finally puts the accent back even if ShowCompletion throws.
            resources["AccentBrush"] = previousAccent;
        }
    }

    /// <summary>Remember batch history and refresh the main window Recent strip.</summary>
    public static void RememberBatchAndRefreshRecents(System.Windows.Window owner, ConversionCompleteSummary summary)
    {
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.RememberConversionBatch(summary);
        RefreshMainWindowLibraryRecents(owner);
    }

    /// <summary>
    /// Looks for the MainWindow in this order: the owner itself, the owner's owner, then the
    /// application's main window. Only the first match is refreshed, and nothing happens if none is
    /// a MainWindow.
    /// </summary>
    public static void RefreshMainWindowLibraryRecents(System.Windows.Window? owner = null)
    {
        if (owner is MainWindow main)
        {
            main.RefreshLibraryRecents();
            return;
        }

        if (owner?.Owner is MainWindow parentMain)
        {
            parentMain.RefreshLibraryRecents();
            return;
        }

        if (System.Windows.Application.Current?.MainWindow is MainWindow app)
        {
            app.RefreshLibraryRecents();
        }
    }

    /// <summary>
    /// Falls back to the fixed price text when the purchase options are null or their price is
    /// blank.
    /// </summary>
    private static string StandardPriceDisplay =>
        string.IsNullOrWhiteSpace(PmdConverter.Purchasing.PurchaseBootstrap.Options?.LicensePriceDisplay)
            ? "$29.95"
            : PmdConverter.Purchasing.PurchaseBootstrap.Options!.LicensePriceDisplay!;

    private static string PlusAddonPriceDisplay =>
        string.IsNullOrWhiteSpace(PmdConverter.Purchasing.PurchaseBootstrap.Options?.PlusAddonPriceDisplay)
            ? "$29.95"
            : PmdConverter.Purchasing.PurchaseBootstrap.Options!.PlusAddonPriceDisplay!;

    /// <summary>
    /// The bundle price, or its fallback, goes through RemotePricing normalization, with the same
    /// fallback passed as the second argument.
    /// </summary>
    private static string PlusBundlePriceDisplay =>
        PmdConverter.Purchasing.RemotePricing.NormalizePlusBundleDisplayPrice(
            !string.IsNullOrWhiteSpace(PmdConverter.Purchasing.PurchaseBootstrap.Options?.PlusBundlePriceDisplay)
                ? PmdConverter.Purchasing.PurchaseBootstrap.Options!.PlusBundlePriceDisplay!
                : "$59.90",
            "$59.90");

    /// <summary>
    /// Called through GetPurchaseCtas, so entitlements are read fresh on each call and the buttons
    /// can follow a purchase made during the dialog. The enter-key text names Plus only when
    /// Standard is owned but Plus is not.
    /// </summary>
    private static PurchaseCtaState BuildPurchaseCtas(int trialSkippedCount)
    {
        var hasStandard = App.HasStandardEntitlement;
        var hasPlus = App.HasPlusEntitlement;
        return new PurchaseCtaState
        {
            ShowStandard = !hasStandard,
            ShowPlus = !hasPlus,
            StandardButtonText = PmdConverter.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice,
            PlusButtonText = PmdConverter.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(hasStandard),
            PlusPriceDisplay = PmdConverter.Purchasing.PurchaseFlow.PlusPriceDisplayForEntitlement(hasStandard),
            TrialBannerText = BuildTrialBannerText(trialSkippedCount),
            EnterKeyButtonText = hasStandard && !hasPlus
                ? ObviLix.Core.Localization.Strings.Get("completion.enterPlusKey")
                : ObviLix.Core.Localization.Strings.Get("completion.enterKey")
        };
    }

    /// <summary>
    /// When licensed, the banner is null if Plus is owned and otherwise offers the Plus add-on.
    /// When unlicensed, the skipped count picks the message: 3 gives the many-files text with 3, 1
    /// gives the single-file text, and 0 or less shows trial files remaining out of the limit.
    /// </summary>
    private static string? BuildTrialBannerText(int trialSkippedCount)
    {
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.Licensed)
        {
            return App.HasPlusEntitlement ? null : ObviLix.Core.Localization.Strings.Format("completion.banner.standardActive", PlusAddonPriceDisplay);
        }

        if (trialSkippedCount > 0 && trialSkippedCount != 1)
            return ObviLix.Core.Localization.Strings.Format("completion.banner.skippedMany", trialSkippedCount, StandardPriceDisplay, PlusBundlePriceDisplay);
        if (trialSkippedCount == 1)
            return ObviLix.Core.Localization.Strings.Format("completion.banner.skippedOne", StandardPriceDisplay, PlusBundlePriceDisplay);
        return ObviLix.Core.Localization.Strings.Format("completion.banner.trialRemaining", status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit, StandardPriceDisplay, PlusBundlePriceDisplay);
    }

    /// <summary>
    /// Checks the candidate videos under Assets in the application base directory in the listed
    /// order and returns the first that exists, or null when none do.
    /// </summary>
    private static string? ResolvePlusPromoVideoPath() =>
        new[]
        {
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "ConversionLibraryPromo.mp4"),
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Conversion-Library-Slideshow.mp4"),
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "plus-experience.mp4")
        }.FirstOrDefault(System.IO.File.Exists);

    /// <summary>
    /// Any exception, including the one thrown for an unmapped OutputMode, is swallowed, and then
    /// no session is saved.
    /// </summary>
    private static void RecordHistory(
        ConversionResult result,
        TimeSpan elapsed,
        string outputFolder,
        OutputFormat format,
        OutputMode mode)
    {
        try
        {
            var modeText = mode switch
            {
                OutputMode.InPlaceAlongside => "Alongside",
                OutputMode.InPlaceReplace => "Replace",
                OutputMode.MirrorStructure => "Export",
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
            };
            // Only successful and failed files get per-file records. Skipped files appear only in
            // SkippedCount.
            var files = new List<ConversionFileRecord>();
            foreach (var item in result.SuccessfulFiles)
            {
                files.Add(new ConversionFileRecord
                {
                    SourcePath = item.SourceFile.FullPath,
                    SourceFileName = item.SourceFile.FileName,
                    OutputPath = item.OutputPath,
                    InputSize = item.SourceFile.FileSize,
                    OutputSize = item.OutputFileSize,
                    Status = "success"
                });
            }

            // Failed records carry the source size and the error but no output size.
            foreach (var (source, outputPath, error) in result.FailedFiles)
            {
                files.Add(new ConversionFileRecord
                {
                    SourcePath = source.FullPath,
                    SourceFileName = source.FileName,
                    OutputPath = outputPath,
                    InputSize = source.FileSize,
                    Status = "failed",
                    Error = error
                });
            }

            var session = new ConversionSession
            {
                Formats = new List<string> { format.GetDisplayName() },
                InputDirectory = result.SuccessfulFiles.FirstOrDefault()?.SourceFile.Directory
                    ?? result.FailedFiles.FirstOrDefault().Source?.Directory,
                OutputDirectory = outputFolder,
                OutputMode = modeText,
                TotalFiles = result.SuccessCount + result.FailureCount + result.SkippedCount,
                SuccessCount = result.SuccessCount,
                FailureCount = result.FailureCount,
                SkippedCount = result.SkippedCount,
                ElapsedSeconds = elapsed.TotalSeconds,
                Files = files
            };
            new ConversionHistoryService().AddSession(session);
        }
        catch { /* never block the dialog on history failures */ }
    }

    /// <summary>
    /// async void, because it is started from a synchronous callback. Cancelling the dialog or
    /// returning a blank name stops before any work begins.
    /// </summary>
    private static async void SaveCsv(System.Windows.Window owner, ConversionResult result)
    {
        var dialog = new SaveFileDialog
        {
            Title = ObviLix.Core.Localization.Strings.Get("completion.saveCsvTitle"),
            FileName = $"ConversionLog_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            Filter = ObviLix.Core.Localization.Strings.Get("completion.filterCsv"),
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog(owner) != true || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        // The chosen path is copied to a local before the worker runs, so the background lambda
        // does not touch the dialog.
        var path = dialog.FileName;
        await RunSaveOffUiAsync(
            owner,
            ObviLix.Core.Localization.Strings.Get("completion.savingCsv"),
            work: () =>
            {
                // Each row has eight columns: status, source path, source name, source size,
                // output path, output name, output size and error or reason. Columns that do not
                // apply to the status are left empty.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(ObviLix.Core.Localization.Strings.Get("completion.csvHeader"));
                foreach (var f in result.SuccessfulFiles)
                {
                    sb.AppendLine(string.Join(",",
                        ObviLix.Core.Localization.Strings.Get("completion.csvStatusSuccess"),
                        Esc(f.SourceFile.FullPath), Esc(f.SourceFile.FileName), f.SourceFile.FileSize,
                        Esc(f.OutputPath), Esc(f.OutputFileName), f.OutputFileSize, ""));
                }

                foreach (var (source, outputPath, error) in result.FailedFiles)
                {
                    sb.AppendLine(string.Join(",",
                        ObviLix.Core.Localization.Strings.Get("completion.csvStatusFailed"),
                        Esc(source.FullPath), Esc(source.FileName), source.FileSize,
                        Esc(outputPath), Esc(Path.GetFileName(outputPath)), "", Esc(error)));
                }

                // Skipped rows have empty output columns and put the skip reason in the last
                // column.
                foreach (var (source, reason) in result.SkippedFiles)
                {
                    sb.AppendLine(string.Join(",",
                        ObviLix.Core.Localization.Strings.Get("completion.csvStatusSkipped"),
                        Esc(source.FullPath), Esc(source.FileName), source.FileSize,
                        "", "", "", Esc(reason)));
                }

                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
            },
            onSuccess: () =>
                PromptOpenSavedFile(
                    owner,
                    path,
                    ObviLix.Core.Localization.Strings.Get("completion.csvSavedBody"),
                    ObviLix.Core.Localization.Strings.Get("completion.csvSavedTitle")),
            errorTitle: ObviLix.Core.Localization.Strings.Get("common.error"),
            errorPrefix: ObviLix.Core.Localization.Strings.Get("completion.saveCsvFailedPrefix"))
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Disables the owner and shows a progress dialog, then runs work on the thread pool and
    /// resumes on the UI thread. If the progress dialog reports cancellation, neither the success
    /// action nor the error message runs. The work itself is not interrupted, so the file may still
    /// be written.
    /// </summary>
    private static async Task RunSaveOffUiAsync(
        System.Windows.Window owner,
        string busyMessage,
        Action work,
        Action onSuccess,
        string errorTitle,
        string errorPrefix)
    {
        App.EnsurePreviewConfigured();
        var busy = LibraryProgressDialog.Show(owner, busyMessage, busyMessage);
        // The owner's prior enabled state is kept so the finally block restores it rather than
        // forcing it to true.
        var wasEnabled = owner.IsEnabled;
        owner.IsEnabled = false;
        try
        {
            await Task.Run(work).ConfigureAwait(true);
            if (busy.CancellationToken.IsCancellationRequested)
            {
                return;
            }

            onSuccess();
        }
        catch (Exception ex)
        {
            if (busy.CancellationToken.IsCancellationRequested)
            {
                return;
            }

            LibraryMessageDialog.ShowInfo(
                owner,
                errorTitle,
                ObviLix.Core.Localization.Strings.Format("completion.errorWithDetail", errorPrefix, ex.Message));
        }
        finally
        {
            // Errors from closing the progress dialog are ignored so the owner is always
            // re-enabled on the next line.
            try { busy.Close(); } catch { /* ignore */ }
            owner.IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// Opens the saved file only after the user confirms. UseShellExecute hands the path to its
    /// associated application, and launch failures are swallowed.
    /// </summary>
    private static void PromptOpenSavedFile(System.Windows.Window owner, string path, string message, string title)
    {
        if (!LibraryMessageDialog.Confirm(owner, title, message, Strings.Get("complete.open"), Strings.Get("common.close")))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Null or empty gives an empty field. A value containing a comma, a double quote or a newline
    /// is wrapped in quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string Esc(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
