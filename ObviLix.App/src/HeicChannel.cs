/*
 * Holds compile-time constants that pair each purchase option's checkout link with the price text
 * shown for it. Because they are const, referencing assemblies copy the values in at build time.
 */
namespace ObviLix.App;

/// <summary>Stripe purchase URLs by channel.</summary>
public static class HeicChannel
{
    /// <summary>
    /// Personal Pro licence.
    /// </summary>
    public const string StripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_LICENSE";
    public const string LicensePriceDisplay = "$29.95";

    /// <summary>Plus bundle.</summary>
    public const string PlusBundleStripePaymentLink = "https://store-host.example/checkout/plus";
    public const string PlusBundlePriceDisplay = "$59.90";

    /// <summary>Add-on for Free/Pro to reach Plus.</summary>
    public const string PlusAddonStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_PLUS_ADDON";
    /// <summary>
    /// This has the same text as the Pro licence price, but it is a separate constant, so changing
    /// one leaves the other alone.
    /// </summary>
    public const string PlusAddonPriceDisplay = "$29.95";

    /// <summary>
    /// The commercial links and prices mirror the personal licence, Plus bundle and Plus add-on,
    /// one link and price pair each.
    /// </summary>
    public const string CommercialStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_COMMERCIAL";
    public const string CommercialLicensePriceDisplay = "$250";
    public const string PlusCommercialStripePaymentLink = "https://store-host.example/checkout/plus-commercial";
    public const string PlusCommercialPriceDisplay = "$400";
    public const string PlusAddonCommercialStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_PLUS_ADDON_COMMERCIAL";
    public const string PlusAddonCommercialPriceDisplay = "$150";
}
