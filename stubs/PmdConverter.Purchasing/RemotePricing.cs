// Stand-in for the checkout library PmdConverter.Purchasing: remote pricing. The stand-in fetches
// no pricing, so PricingApplied is never invoked.
using System.Globalization;

namespace PmdConverter.Purchasing;

/// <summary>Pricing as it would arrive from the server.</summary>
public sealed class RemotePricingInfo
{
    public int? TrialFileLimit { get; init; }
}

public static class RemotePricing
{
    /// <summary>Called when pricing arrives from the server (never, in the stand-in).</summary>
    public static Action<RemotePricingInfo>? PricingApplied { get; set; }

    /// <summary>
    /// Blank gives <paramref name="fallback"/>. A plain amount ("59.9", "$59.9") is written with
    /// two decimals after its currency sign, or the fallback's sign when it has none ("$59.90").
    /// Any other text is shown as given, trimmed.
    /// </summary>
    public static string NormalizePlusBundleDisplayPrice(string? display, string fallback)
    {
        var text = display?.Trim();
        if (string.IsNullOrEmpty(text))
            return fallback;

        var prefix = CurrencyPrefix(text);
        if (!decimal.TryParse(text[prefix.Length..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
            return text;

        if (prefix.Length == 0)
            prefix = CurrencyPrefix(fallback.Trim());
        return prefix + amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string CurrencyPrefix(string price)
    {
        var digit = 0;
        while (digit < price.Length && !char.IsDigit(price[digit]))
            digit++;
        return price[..digit];
    }
}
