namespace ObviLix.Core.Localization;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// One catalog entry: either a plain text or a set of plural forms.
/// </summary>
internal sealed record CatalogValue(string? Text, Dictionary<string, string>? Plurals);

/// <summary>
/// Every string the app shows a user, behind one seam.
/// </summary>
public static class Strings
{
    // Compiled once, reused for every placeholder of every catalog entry.
    // Matches a plain index as well as one with a format string.
    private static readonly Regex PlaceholderPattern = new(
        @"\{\d+(?::[^}]*)?\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Guards the catalog table and the active id.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Loaded in the static initializer. A catalog that is absent or fails to parse is simply not
    /// in the table, and Use then settles on "en".
    /// </summary>
    private static Dictionary<string, Dictionary<string, CatalogValue>> _catalogs = LoadEmbedded();
    private static string _activeId = "en";

    /// <summary>
    /// The catalog lookups are made against.
    /// </summary>
    public static string ActiveCatalogId => _activeId;

    /// <summary>
    /// Settles on a known catalog; an unknown id falls back to English.
    /// </summary>
    /// <remarks>
    /// Settling to English is what makes invalid input a usable answer:
    /// an unknown or untranslated language still gets a working UI.
    /// </remarks>
    public static void Use(string catalogId)
    {
        lock (Gate)
        {
            // Ids compare ordinally and exactly, so "DE" or "de-DE" falls back to en unless a
            // catalog has that exact id.
            _activeId = _catalogs.ContainsKey(catalogId)
                ? catalogId
                : "en";
        }
    }

    /// <summary>
    /// Settles the catalog and the culture together.
    ///
    /// Settling the catalog alone would leave a German user with German
    /// strings over a culture that still formats numbers in English.
    /// </summary>
    /// <param name="savedCode">The saved language code; empty, '0', 'de', 'de-DE', …</param>
    /// <param name="uiCulture">The Windows UI culture, injected so this is testable on any host.</param>
    /// <param name="preferredUiLanguages">Windows's preferred display
    ///     languages, in order; consulted only when the choice is
    ///     automatic. See CatalogSelector for how they are matched.</param>
    public static void Apply(
        string? savedCode,
        CultureInfo uiCulture,
        IReadOnlyList<string>? preferredUiLanguages = null)
    {
        var catalogId = CatalogSelector.Select(savedCode, uiCulture, preferredUiLanguages);
        Use(catalogId);

        // An explicit choice, or an automatic one that matched a preferred
        // display language, formats with its catalog's own culture; an
        // automatic fallback keeps the Windows culture for formatting.
        var automaticUsesMatchingPreferredLanguage = false;
        // Only an automatic choice can match a preferred language. An explicit choice always
        // formats with its catalog's culture.
        if (CatalogSelector.IsAutomatic(savedCode) && preferredUiLanguages is not null)
        {
            foreach (var preferred in preferredUiLanguages)
            {
                if (string.Equals(
                        CatalogSelector.TryFromLanguageName(preferred),
                        catalogId,
                        StringComparison.Ordinal))
                {
                    automaticUsesMatchingPreferredLanguage = true;
                    break;
                }
            }
        }

        var culture = !CatalogSelector.IsAutomatic(savedCode) || automaticUsesMatchingPreferredLanguage
            ? CultureInfo.GetCultureInfo(CatalogSelector.DefaultCultureName(catalogId))
            : uiCulture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// Startup form: reads the saved language choice and settles on
    /// saved-or-Windows.
    /// </summary>
    public static void ApplySavedOrWindowsDefault()
    {
        var saved = LanguageFile.Read();
        // Only an automatic choice consults Windows's preferred display languages.
        IReadOnlyList<string>? preferred = CatalogSelector.IsAutomatic(saved)
            ? CatalogSelector.DetectionNames()
            : null;

        Apply(saved, CultureInfo.CurrentUICulture, preferred);
    }

    /// <summary>
    /// Looks a key up in the active catalog, then in English, then returns
    /// the key itself.
    /// </summary>
    /// <remarks>
    /// Returning the key is a deliberate signal: a string that reads like
    /// an identifier in the UI is a missing translation, which an empty
    /// string would hide.
    /// </remarks>
    public static string Get(string key)
    {
        if (TryGetText(_activeId, key, out var text))
        {
            return text;
        }
        if (!string.Equals(_activeId, "en", StringComparison.Ordinal)
            && TryGetText("en", key, out text))
        {
            return text;
        }
        // The key was found in neither the active catalog nor English.
        return key;
    }

    /// <summary>
    /// Formats a catalog value with <see cref="CultureInfo.CurrentCulture"/>,
    /// which enforces the cultural-formatting rule and lets a German-Windows
    /// user see 12.345,67 while en-US stays 12,345.67.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        var template = Get(key);
        try
        {
            // A placeholder beyond the supplied args throws FormatException, and so does a stray
            // brace. Example: "{1}" with one argument returns the raw template.
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            // A translated template with a broken placeholder must degrade
            // to visible-but-wrong, never to a crash in conversion paths.
            return template;
        }
    }

    /// <summary>
    /// Picks a plural form with <see cref="PluralForm"/>, falling back to
    /// English when the active catalog has no plural entry for the key, and
    /// to <see cref="Get"/> when neither has one.
    /// </summary>
    public static string Plural(string key, int count, params object[] args)
    {
        // Plural rules differ per catalog, so the English fallback recomputes the form. Example: 0
        // is "one" in French but "other" in English.
        var form = PluralForm(_activeId, count);
        if (!TryGetPlural(_activeId, key, form, out var template)
            && !string.Equals(_activeId, "en", StringComparison.Ordinal))
        {
            form = PluralForm("en", count);
            TryGetPlural("en", key, form, out template);
        }
        // Neither catalog has a plural entry. Get then returns a plain-text entry without applying
        // args, or the key itself.
        if (template is null)
        {
            return Get(key);
        }
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>EULA body for the active catalog, with its trial count baked in.</summary>
    public static string Eula(int trialFileLimit)
        => (ReadEula(_activeId) ?? ReadEula("en") ?? string.Empty)
            .Replace("{0}", trialFileLimit.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal);

    /// <summary>
    /// The plural form of a count in a catalog, as a key the JSON shape
    /// understands: Japanese and Korean have a single form, French treats
    /// 0 and 1 as singular, and the rest use the English rule.
    /// </summary>
    internal static string PluralForm(string catalogId, int count)
    {
        if (catalogId == "ja" || catalogId == "ko")
        {
            return "other";
        }
        if (catalogId == "fr")
        {
            return count is 0 or 1
                ? "one"
                : "other";
        }
        // Any other id, pt-BR included, takes the English rule.
        return count == 1
            ? "one"
            : "other";
    }

    private static bool TryGetText(string catalogId, string key, out string text)
    {
        text = string.Empty;
        lock (Gate)
        {
            if (_catalogs.TryGetValue(catalogId, out var catalog)
                && catalog.TryGetValue(key, out var value)
                && value.Text is not null)
            {
                text = value.Text;
                return true;
            }
            return false;
        }
    }

    private static bool TryGetPlural(string catalogId, string key, string form, out string? template)
    {
        template = null;
        lock (Gate)
        {
            if (!_catalogs.TryGetValue(catalogId, out var catalog)
                || !catalog.TryGetValue(key, out var value)
                || value.Plurals is null)
            {
                return false;
            }
            // If the requested form is missing, "other" is used, so a catalog with only "other"
            // serves every count.
            if (value.Plurals.TryGetValue(form, out var specific)
                && !string.IsNullOrEmpty(specific))
            {
                template = specific;
                return true;
            }
            // Fall back to the universal form.
            if (value.Plurals.TryGetValue("other", out var universal))
            {
                template = universal;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Every catalog shipped, keyed by id, skipping any file that does not
    /// parse rather than failing the app for one broken resource.
    /// </summary>
    private static Dictionary<string, Dictionary<string, CatalogValue>> LoadEmbedded()
    {
        var catalogs = new Dictionary<string, Dictionary<string, CatalogValue>>(StringComparer.Ordinal);
        var assembly = typeof(Strings).Assembly;
        foreach (var id in CatalogSelector.KnownCatalogs)
        {
            // Resource names must match the catalog id exactly. A missing resource just leaves
            // that catalog out.
            var resourceName = "ObviLix.Core.Localization." + id + ".json";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                continue;
            }
            using var reader = new StreamReader(stream);
            // A catalog that fails to parse is skipped whole, never partly loaded.
            if (Parse(reader.ReadToEnd()) is { } parsed)
            {
                catalogs[id] = new Dictionary<string, CatalogValue>(parsed, StringComparer.Ordinal);
            }
        }
        return catalogs;
    }

    internal static IReadOnlyDictionary<string, CatalogValue>? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var result = new Dictionary<string, CatalogValue>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var parsed = ReadValue(property.Value);
                // One bad entry rejects the whole catalog.
                if (parsed is null)
                {
                    return null;
                }
                // Duplicate JSON names are all enumerated, and the last one wins.
                result[property.Name] = parsed;
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The loaded catalogs, keyed by id.</summary>
    internal static IReadOnlyDictionary<string, Dictionary<string, CatalogValue>> Catalogs
    {
        get { lock (Gate) { return _catalogs; } }
    }

    private static CatalogValue? ReadValue(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            // Empty strings are rejected, so a catalog never yields "" as text.
            return string.IsNullOrEmpty(text) ? null : new CatalogValue(text, null);
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var plurals = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var plural in element.EnumerateObject())
        {
            if (plural.Value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var s = plural.Value.GetString();
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            plurals[plural.Name] = s!;
        }
        // Plural form names are not checked, but a plural object with no forms is rejected.
        return plurals.Count == 0 ? null : new CatalogValue(null, plurals);
    }

    /// <summary>
    /// The distinct placeholders in a template, sorted ordinally.
    /// </summary>
    internal static IEnumerable<string> Placeholders(string text)
        => PlaceholderPattern.Matches(text).Select(match => match.Value).Distinct().OrderBy(value => value, StringComparer.Ordinal);

    private static string? ReadEula(string catalogId)
    {
        var resourceName = "ObviLix.Core.Localization.eula." + catalogId + ".txt";
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd();
        // Whitespace-only text counts as missing, so Eula falls back to English.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
