// Stand-in for the checkout library PmdConverter.Purchasing: the set-up the app hands it
// (host, product options). Nothing here reaches a server.
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace PmdConverter.Purchasing;

/// <summary>What the library asks of the app.</summary>
public interface IPurchaseHost
{
    PurchaseActivationResult ActivateLicense(string licenseKey);
    void NotifyLicenseStateChanged();
    void ApplyDialogChrome(Window window);
}

public sealed record PurchaseActivationResult(bool Success, string? ErrorMessage);

/// <summary>Product, price and checkout settings the app configures once.</summary>
public sealed class PurchaseProductOptions
{
    public string ApiBaseUrl { get; init; } = "";
    public string WebView2UserDataFolderName { get; init; } = "";
    public string StripePaymentLink { get; init; } = "";
    public string LicensePriceDisplay { get; init; } = "";
    public string ProductDisplayName { get; init; } = "";
    public string LicenseUseSubject { get; init; } = "";
    public string PricingPath { get; init; } = "";
    public string PlusBundleStripePaymentLink { get; init; } = "";
    public string PlusAddonStripePaymentLink { get; init; } = "";
    public string PlusBundlePriceDisplay { get; init; } = "";
    public string PlusAddonPriceDisplay { get; init; } = "";
    public string CommercialLicensePriceDisplay { get; init; } = "";
    public string CommercialStripePaymentLink { get; init; } = "";
    public string PlusCommercialPriceDisplay { get; init; } = "";
    public string PlusCommercialStripePaymentLink { get; init; } = "";
    public string PlusAddonCommercialPriceDisplay { get; init; } = "";
    public string PlusAddonCommercialStripePaymentLink { get; init; } = "";
    public int TrialFileLimit { get; init; }
    public string CheckoutSuccessPath { get; init; } = "";
    public string CheckoutCancelPath { get; init; } = "";
    public IReadOnlyList<string> AdditionalCheckoutSuccessPathContains { get; init; } = [];
    public Func<string?>? CheckoutUiLocale { get; init; }
}

public static class PurchaseBootstrap
{
    /// <summary>The options given to <see cref="Configure"/>; null until then.</summary>
    public static PurchaseProductOptions? Options { get; private set; }

    [MemberNotNull(nameof(Options))]
    public static void Configure(IPurchaseHost host, PurchaseProductOptions options)
    {
        Options = options;
    }
}
