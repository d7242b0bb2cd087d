namespace ObviLix.Core.Localization;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Catalog-neutral labels for the Language picker.
///
/// Every <i>endonym</i> (a language's name in its own tongue, so 日本語
/// reads 日本語 whatever the window locale) lives here only, and every
/// <i>exonym</i> sits in the catalogs as <c>LanguageExonym_*</c>,
/// translated like any other key.
/// </summary>
/// <remarks>
/// Nothing in here reads a catalog, so the whole algorithm is unit-testable
/// with no UI and no extra locale loaded: hand <see cref="Format"/> whatever
/// exonym is to be proved, including the missing one.
/// </remarks>
public static class LanguageMenuLabels
{
    /// <summary>
    /// Joins the endonym and the exonym.
    /// </summary>
    public const string Separator = " — ";

    /// <summary>
    /// Lookups are case-insensitive, so "PT-br" finds the Brazilian entry. Keep these tags in step
    /// with ExonymResourceKey.
    /// </summary>
    private static readonly Dictionary<string, string> Endonyms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English",
            ["es"] = "Español",
            ["fr"] = "Français",
            ["de"] = "Deutsch",
            ["da"] = "Dansk",
            ["nb"] = "Norsk",
            ["sv"] = "Svenska",
            ["fi"] = "Suomi",
            ["pt"] = "Português",
            ["pt-BR"] = "Português (Brasil)",
            ["nl"] = "Nederlands",
            ["it"] = "Italiano",
            ["ja"] = "日本語",
            ["ko"] = "한국어",
        };

    /// <summary>
    /// The language's own name for its own speakers.
    /// </summary>
    /// <remarks>
    /// A tag with no entry returns itself.
    /// </remarks>
    public static string Endonym(string tag)
        => Endonyms.TryGetValue(tag, out var endonym) ? endonym : tag;

    /// <summary>
    /// The catalog key of this tag's exonym, or null for a tag with no
    /// known language.
    /// </summary>
    public static string? ExonymResourceKey(string tag)
        => tag.ToLowerInvariant() switch
        {
            "en" => "LanguageExonym_English",
            "es" => "LanguageExonym_Spanish",
            "fr" => "LanguageExonym_French",
            "de" => "LanguageExonym_German",
            "da" => "LanguageExonym_Danish",
            "nb" => "LanguageExonym_Norwegian",
            "sv" => "LanguageExonym_Swedish",
            "fi" => "LanguageExonym_Finnish",
            "pt" or "pt-br" => "LanguageExonym_Portuguese",
            "nl" => "LanguageExonym_Dutch",
            "it" => "LanguageExonym_Italian",
            "ja" => "LanguageExonym_Japanese",
            "ko" => "LanguageExonym_Korean",
            _ => null,
        };

    /// <summary>
    /// The picker label for one language.
    /// </summary>
    /// <param name="tag">BCP-47 tag, compared case-insensitively.</param>
    /// <param name="currentTag">The saved choice; when it matches <paramref name="tag"/> the endonym stands alone.</param>
    /// <param name="exonym">
    /// The exonym resource's value, or null when it is missing from the
    /// loaded catalog. Tests pass this directly.
    /// </param>
    public static string Format(string tag, string currentTag, string? exonym)
    {
        var endonym = Endonym(tag);
        // The current language shows its own name only.
        if (IsCurrent(tag, currentTag))
        {
            return endonym;
        }
        // The suffix is dropped when the exonym is missing or matches the endonym, so "English —
        // English" never appears. Example: "de" viewed from "en" with exonym "German" gives
        // "Deutsch — German".
        if (string.IsNullOrWhiteSpace(exonym)
            || string.Equals(endonym, exonym, StringComparison.Ordinal))
        {
            return endonym;
        }
        return endonym + Separator + exonym;
    }

    /// <summary>
    /// Picker form: resolves this tag's exonym from the active catalog.
    ///
    /// A missing resource leaves the endonym on its own, so a translator
    /// who has not reached a key yet still ships a working catalog rather
    /// than an empty dropdown.
    /// </summary>
    public static string Format(string tag, string currentTag, Func<string, string?> readResource)
    {
        var key = ExonymResourceKey(tag);
        // readResource is never called for an unknown tag.
        var exonym = key is null ? null : readResource(key);
        return Format(tag, currentTag, exonym);
    }

    public static bool IsCurrent(string tag, string currentTag)
    {
        // An empty tag or saved choice matches nothing, so no entry is marked current.
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(currentTag))
        {
            return false;
        }
        return string.Equals(tag, currentTag, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The catalog a culture falls back to, as a BCP-47 tag: Norwegian
    /// collapses to nb like <see cref="CatalogSelector"/> does, the invariant
    /// culture yields en, and any other culture yields its own two-letter tag.
    /// </summary>
    public static string NeutralTag(CultureInfo culture)
    {
        // The invariant culture has an empty Name, so either test sends it to en.
        if (string.IsNullOrEmpty(culture.Name)
            || Equals(culture, CultureInfo.InvariantCulture))
        {
            return "en";
        }
        // Handled before reducing to two letters, which would turn pt-BR into pt.
        if (culture.Name.StartsWith("pt-BR", StringComparison.OrdinalIgnoreCase))
        {
            return "pt-BR";
        }

        // Neutral Norwegian and Nynorsk share the Bokmål catalog.
        var neutralName = culture.IsNeutralCulture
            ? culture.Name
            : culture.TwoLetterISOLanguageName;

        // Example: nn-NO, nb-NO and neutral "no" all give nb.
        if (neutralName.Equals("no", StringComparison.OrdinalIgnoreCase)
            || neutralName.Equals("nn", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nb-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nn-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("no-", StringComparison.OrdinalIgnoreCase))
        {
            return "nb";
        }

        // Other cultures keep only their language, e.g. de-AT gives de and pt-PT gives pt.
        return neutralName.ToLowerInvariant();
    }
}
