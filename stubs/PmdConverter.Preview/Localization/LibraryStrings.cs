// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// the library's UI strings (English templates only) and its saved UI language.
using System.Globalization;

namespace PmdConverter.Preview.Localization;

public static class LibraryStrings
{
    public const string SearchTrial_Remaining = "SearchTrial_Remaining";
    internal const string SearchTrial_UsedUp = "SearchTrial_UsedUp";
    internal const string Library_Title = "Library_Title";
    internal const string Library_Empty = "Library_Empty";
    internal const string Library_Search = "Library_Search";
    internal const string Library_NoMatches = "Library_NoMatches";
    internal const string Completion_Title = "Completion_Title";
    internal const string Completion_Converted = "Completion_Converted";
    internal const string Completion_Failed = "Completion_Failed";
    internal const string Completion_Skipped = "Completion_Skipped";
    internal const string Completion_Time = "Completion_Time";
    internal const string Completion_Size = "Completion_Size";
    internal const string Completion_Folder = "Completion_Folder";
    internal const string Completion_OpenFolder = "Completion_OpenFolder";
    internal const string Completion_SavePdf = "Completion_SavePdf";
    internal const string Completion_SaveCsv = "Completion_SaveCsv";
    internal const string Completion_Review = "Completion_Review";
    internal const string Completion_PlusInfo = "Completion_PlusInfo";
    internal const string Completion_HideOffers = "Completion_HideOffers";
    internal const string Common_Close = "Common_Close";
    internal const string Common_Cancel = "Common_Cancel";
    internal const string Common_Ok = "Common_Ok";

    private static readonly Dictionary<string, string> English = new()
    {
        [SearchTrial_Remaining] = "{0} of {1} free library searches left",
        [SearchTrial_UsedUp] = "All {0} free library searches are used. Get Plus to keep searching.",
        [Library_Title] = "Conversion Library",
        [Library_Empty] = "No library yet. Converted images will appear here.",
        [Library_Search] = "Search",
        [Library_NoMatches] = "No image matches \"{0}\".",
        [Completion_Title] = "Conversion complete",
        [Completion_Converted] = "{0} of {1} files converted",
        [Completion_Failed] = "Failed: {0}",
        [Completion_Skipped] = "Skipped: {0}",
        [Completion_Time] = "Time: {0}",
        [Completion_Size] = "Size: {0} → {1}",
        [Completion_Folder] = "Output folder: {0}",
        [Completion_OpenFolder] = "Open output folder",
        [Completion_SavePdf] = "Save PDF report",
        [Completion_SaveCsv] = "Save CSV",
        [Completion_Review] = "Leave a review",
        [Completion_PlusInfo] = "About Plus",
        [Completion_HideOffers] = "Hide offers",
        [Common_Close] = "Close",
        [Common_Cancel] = "Cancel",
        [Common_Ok] = "OK",
    };

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    internal static string Get(string key) => English.TryGetValue(key, out var text) ? text : key;
}

public static class LibraryUiLanguage
{
    /// <summary>
    /// Saves the library's own UI language for productName
    /// (%LOCALAPPDATA%/PmdConverter.Preview/&lt;productName&gt;.language), then hands the same tag to the host's save.
    /// </summary>
    public static void PersistPaired(string productName, string code, Action<string> saveHostUiLanguage)
    {
        Directory.CreateDirectory(PreviewBootstrap.DataFolder);
        File.WriteAllText(Path.Combine(PreviewBootstrap.DataFolder, productName + ".language"), code);
        saveHostUiLanguage(code);
    }
}
