/*
 * Tests how a string catalog is chosen and applied with its culture, how lookups and plurals
 * behave when text or a catalog is missing, how catalog JSON is parsed, and that every catalog
 * matches the English keys and placeholders. The culture test restores both cultures, so the other
 * tests keep English.
 */
using System.Globalization;
using ObviLix.Core.Localization;

namespace ObviLix.Core.Tests;

public class LocalizationTests
{
    /// <summary>
    /// An explicit code matches exactly or by its base language (de-AT gives de), nn gives nb, and
    /// an unknown explicit code gives English; "0", "auto" and "" select automatically.
    /// </summary>
    [Theory]
    [InlineData("de", "fr-FR", "", "de")]
    [InlineData("de-AT", "fr-FR", "", "de")]
    [InlineData("pt-BR", "en-US", "", "pt-BR")]
    [InlineData("nn", "en-US", "", "nb")]
    [InlineData("xx-none", "fr-FR", "", "en")]     // an unknown explicit code is English, not Windows's language
    [InlineData("0", "sv-SE", "zz,ja-JP", "ja")]   // automatic: the first preferred language with a catalog
    [InlineData("auto", "sv-SE", "zz", "sv")]      // then the UI culture
    [InlineData("", "ru-RU", "", "en")]            // then English
    public void SelectsACatalog(string saved, string uiCulture, string preferred, string expected)
        => Assert.Equal(expected, CatalogSelector.Select(saved, new CultureInfo(uiCulture), preferred.Split(',', StringSplitOptions.RemoveEmptyEntries)));

    // Catalogs with the English text only, so the active catalog stays English for the other tests.
    [Theory]
    [InlineData("en", "ru-RU", "", "en-US")]     // an explicit choice formats with its catalog's culture
    [InlineData("", "ru-RU", "", "ru-RU")]       // an automatic fallback keeps the Windows culture
    [InlineData("auto", "ru-RU", "en-GB", "en-US")] // an automatic match of a preferred language: its catalog's
    public void AppliesTheCultureWithTheCatalog(string saved, string uiCulture, string preferred, string expected)
    {
        var (culture, uiCultureBefore) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        try
        {
            // Apply picks the catalog and sets both CultureInfo.CurrentCulture and
            // CultureInfo.CurrentUICulture.
            Strings.Apply(saved, new CultureInfo(uiCulture), preferred.Split(',', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(("en", expected, expected), (Strings.ActiveCatalogId, CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name));
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCultureBefore);
        }
    }

    [Fact]
    public void LooksUpEnglishAndDegradesWithoutThrowing()
    {
        // An unknown catalog id falls back to English.
        Strings.Use("xx");
        Assert.Equal("en", Strings.ActiveCatalogId);
        Assert.Equal("File", Strings.Get("activity.file"));
        // A missing key returns the key itself.
        Assert.Equal("no.such.key", Strings.Get("no.such.key"));
        // The one argument does not fill this text, and Format returns the same text as Get
        // instead of throwing.
        Assert.Equal(Strings.Get("activity.convertingFile"), Strings.Format("activity.convertingFile", "HEIC"));
        // The count picks the form and the argument fills it; once the number is masked the two
        // strings still differ, so one and other have different texts.
        var one = Strings.Plural("main.filesSelected", 1, 1);
        var two = Strings.Plural("main.filesSelected", 2, 2);
        Assert.Contains("1", one);
        Assert.Contains("2", two);
        Assert.NotEqual(one.Replace("1", "#"), two.Replace("2", "#"));
    }

    [Theory]
    [InlineData("en", 1, "one")]
    [InlineData("en", 0, "other")]
    [InlineData("fr", 0, "one")]
    [InlineData("ja", 1, "other")]
    public void PicksThePluralForm(string catalog, int count, string expected)
        => Assert.Equal(expected, Strings.PluralForm(catalog, count));

    [Theory]
    [InlineData("""{"a":"x","b":{"one":"1","other":"n"}}""", true)]
    [InlineData("""["a"]""", false)]
    [InlineData("""{"a":""}""", false)]
    [InlineData("""{"a":{"one":1}}""", false)]
    [InlineData("""{"a":""", false)]
    public void RejectsABrokenCatalogWhole(string json, bool parses)
        => Assert.Equal(parses, Strings.Parse(json) is not null);
    [Fact]
    public void EveryLanguageOfTheMenuHasACatalogWithTheEnglishKeysAndPlaceholders()
    {
        var english = Strings.Catalogs["en"];
        // The catalogs match the menu's KnownCatalogs exactly.
        Assert.Equal(CatalogSelector.KnownCatalogs.Order(), Strings.Catalogs.Keys.Order());
        foreach (var (id, catalog) in Strings.Catalogs)
        {
            Assert.Equal(english.Keys.Order(), catalog.Keys.Order());
            foreach (var (key, value) in catalog)
            {
                // A value has either a single Text or a map of plural forms, and every form is
                // checked.
                IEnumerable<string> texts = value.Text is null ? value.Plurals!.Values : [value.Text];
                foreach (var text in texts)
                    Assert.True(Strings.Placeholders(EnglishText(english[key])).SequenceEqual(Strings.Placeholders(text)), $"{id}: {key}");
            }
        }

        static string EnglishText(CatalogValue value) => value.Text ?? value.Plurals!["other"];
    }
}
