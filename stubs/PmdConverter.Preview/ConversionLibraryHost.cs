// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// the host entry points (completion window, recent libraries, library window, search trial)
// and the types they exchange with the app.
using System.Windows;
using PmdConverter.Preview.Views;

namespace PmdConverter.Preview;

public static class ConversionLibraryHost
{
    /// <summary>Shows the completion window modally over owner.</summary>
    public static bool? ShowCompletion(Window owner, ConversionCompleteSummary summary, ConversionCompleteHostActions actions)
        => new CompletionWindow(owner, summary, actions).ShowDialog();

    /// <summary>
    /// Remembers the batch's library: the output folder, else the library its first output was
    /// indexed under, else that output's folder.
    /// </summary>
    public static void RememberConversionBatch(ConversionCompleteSummary summary)
    {
        var first = summary.SuccessfulOutputPaths.FirstOrDefault();
        var root = !string.IsNullOrWhiteSpace(summary.OutputFolder)
            ? summary.OutputFolder
            : first is null ? null : LibraryIndex.FindRoot(first) ?? Path.GetDirectoryName(Path.GetFullPath(first));
        if (root is not null)
            LibraryIndex.Record(summary.SuccessfulOutputPaths, root);
    }

    /// <summary>The most recently used libraries, newest first.</summary>
    public static IReadOnlyList<RecentLibraryEntry> GetRecentLibraries(int max) => LibraryIndex.Recent(max);

    public static void RemoveRecentLibrary(string folder) => LibraryIndex.Remove(folder);

    public static void ClearRecentLibrary() => LibraryIndex.Clear();

    public static SearchTrialStatus GetSearchTrialStatus() => SearchTrial.Status();

    /// <summary>Opens the library window on folder, else on the most recent library.</summary>
    public static void OpenLibrary(Window? owner, string? folder)
    {
        folder ??= LibraryIndex.Recent(1).FirstOrDefault()?.FolderPath;
        if (folder is not null && Directory.Exists(folder))
            LibraryIndex.Record([], folder);

        var window = new LibraryWindow(folder);
        Ui.SetOwner(window, owner);
        window.Show();
    }
}

/// <summary>Enabled: the user has no Plus and searches remain.</summary>
public readonly record struct SearchTrialStatus(bool Enabled, int Remaining, int Limit);

public sealed class RecentLibraryEntry
{
    public string? DisplayName { get; init; }
    public string FolderPath { get; init; } = "";
    public int? FileCount { get; init; }
    public DateTimeOffset LastOpenedUtc { get; init; }
}

public sealed class ConversionCompleteSummary
{
    public int TotalCount { get; init; }
    public int SuccessCount { get; init; }
    public int FailureCount { get; init; }
    public int SkippedCount { get; init; }
    public TimeSpan Elapsed { get; init; }
    public long InputBytes { get; init; }
    public long OutputBytes { get; init; }
    public string? OutputFolder { get; init; }
    public IReadOnlyList<string> SuccessfulOutputPaths { get; init; } = [];
}

/// <summary>What the host lets the completion window do; an action left null gets no button.</summary>
public sealed class ConversionCompleteHostActions
{
    public Action? LeaveReview { get; init; }
    public Action? ViewOutputFolder { get; init; }
    public Action? SavePdfReport { get; init; }
    public Action? SaveCsv { get; init; }
    public Action? HideOffers { get; init; }
    public string? PlusMarketingUrl { get; init; }
    public string? PlusPromoVideoPath { get; init; }
    public string? PlusPriceDisplay { get; init; }
    public string? StandardBuyButtonText { get; init; }
    public string? TrialBannerText { get; init; }
    public Func<Window, Task<bool>>? BuyPlusAsync { get; init; }
    public Func<Window, Task<bool>>? BuyStandardLicenseAsync { get; init; }
    public Func<Window, bool>? EnterPlusKey { get; init; }
    public Action<Window>? EnterStandardLicenseKey { get; init; }
    public Func<PurchaseCtaState>? GetPurchaseCtas { get; init; }
    public Func<bool>? HideUnentitledLibraryMarketing { get; init; }
    public Func<bool>? ShowHideOffersButton { get; init; }
}

public sealed class PurchaseCtaState
{
    public bool ShowStandard { get; init; }
    public bool ShowPlus { get; init; }
    public string StandardButtonText { get; init; } = "";
    public string PlusButtonText { get; init; } = "";
    public string PlusPriceDisplay { get; init; } = "";
    public string EnterKeyButtonText { get; init; } = "";
    public string? TrialBannerText { get; init; }
}
