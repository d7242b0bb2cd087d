// Stand-in for the checkout library PmdConverter.Purchasing: its string catalog. The stand-in has
// no catalogs (its few texts are English); the culture is only kept.
using System.Globalization;

namespace PmdConverter.Purchasing.Localization;

public static class Strings
{
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
}
