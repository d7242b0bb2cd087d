using System.Globalization;

namespace ObviLix.App.Services;

/// <summary>Points a site address at the pages of a culture's language.</summary>
public static class SiteLocale
{
	/// <summary>
	/// Puts the culture's language folder first in the address's path
	/// (https://site/page → https://site/de/page); English pages have none.
	/// </summary>
	public static string Prefix(string url, CultureInfo culture)
	{
		var language = culture.TwoLetterISOLanguageName;
		if (string.IsNullOrEmpty(language) || language is "en" or "iv")
			return url;
		var builder = new UriBuilder(url);
		builder.Path = "/" + language + builder.Path;
		return builder.Uri.ToString();
	}
}
