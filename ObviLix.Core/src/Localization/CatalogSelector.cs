namespace ObviLix.Core.Localization;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Maps a saved language code, or Windows's languages when the choice is
/// automatic, onto one of the catalogs the app ships.
/// </summary>
public static class CatalogSelector
{
    private static readonly Dictionary<string, string> CultureNames = new(StringComparer.Ordinal)
    {
        ["en"] = "en-US",
        ["es"] = "es-ES",
        ["fr"] = "fr-FR",
        ["de"] = "de-DE",
        ["da"] = "da-DK",
        ["nb"] = "nb-NO",
        ["sv"] = "sv-SE",
        ["fi"] = "fi-FI",
        ["pt-BR"] = "pt-BR",
        ["nl"] = "nl-NL",
        ["it"] = "it-IT",
        ["ja"] = "ja-JP",
        ["ko"] = "ko-KR",
    };

    /// <summary>Every catalog id, in the order of the language menu.</summary>
    public static IEnumerable<string> KnownCatalogs => CultureNames.Keys;

    /// <summary>An empty, "0" or "auto" saved code leaves the choice to Windows.</summary>
    public static bool IsAutomatic(string? savedCode)
        => string.IsNullOrWhiteSpace(savedCode)
            || savedCode.Trim() == "0"
            || savedCode.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An explicit code picks its catalog; an automatic one takes the first
    /// preferred display language that has a catalog, then the UI culture,
    /// then English.
    /// </summary>
    public static string Select(string? savedCode, CultureInfo uiCulture, IReadOnlyList<string>? preferredUiLanguages)
    {
        if (!IsAutomatic(savedCode))
        {
            return TryFromLanguageName(savedCode!) ?? "en";
        }
        foreach (var preferred in preferredUiLanguages ?? Array.Empty<string>())
        {
            if (TryFromLanguageName(preferred) is { } id)
            {
                return id;
            }
        }
        return TryFromLanguageName(uiCulture.Name) ?? "en";
    }

    /// <summary>The catalog of a language name such as "de-AT", "pt-BR" or "nn"; null when none fits.</summary>
    public static string? TryFromLanguageName(string name)
    {
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(name.Trim());
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
        var tag = LanguageMenuLabels.NeutralTag(culture);
        return CultureNames.Keys.FirstOrDefault(id => id.Equals(tag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The culture a catalog formats with; English for an unknown id.</summary>
    public static string DefaultCultureName(string catalogId)
        => CultureNames.TryGetValue(catalogId, out var name) ? name : CultureNames["en"];

    /// <summary>Windows's preferred display languages, in order; elsewhere the UI culture alone.</summary>
    public static IReadOnlyList<string> DetectionNames()
    {
        if (OperatingSystem.IsWindows()
            && Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\International\User Profile", "Languages", null) is string[] { Length: > 0 } languages)
        {
            return languages;
        }
        return new[] { CultureInfo.CurrentUICulture.Name };
    }
}
