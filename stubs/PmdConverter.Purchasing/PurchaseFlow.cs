// Stand-in for the checkout library PmdConverter.Purchasing: purchase buttons, prices and the
// purchase flow. Billing is a stand-in: no checkout opens and no server is reached; a purchase
// answers unpaid (false) unless the caller's own store-purchase delegate answers otherwise.
using System.Windows;
using System.Windows.Controls;

namespace PmdConverter.Purchasing;

public enum CheckoutProduct
{
    PlusAddon,
    PlusBundle,
}

public static class PurchaseFlow
{
    private static string LicensePrice => PurchaseBootstrap.Options?.LicensePriceDisplay ?? "";

    /// <summary>The Plus price: the add-on for Standard owners, otherwise the bundle.</summary>
    public static string PlusPriceDisplayForEntitlement(bool hasStandard) =>
        hasStandard
            ? PurchaseBootstrap.Options?.PlusAddonPriceDisplay ?? ""
            : RemotePricing.NormalizePlusBundleDisplayPrice(PurchaseBootstrap.Options?.PlusBundlePriceDisplay, "");

    public static string UpgradeButtonTextWithPrice => WithPrice("Buy license", LicensePrice);

    public static string PlusUpgradeButtonTextForEntitlement(bool hasStandard) =>
        WithPrice(hasStandard ? "Add Plus" : "Buy Plus", PlusPriceDisplayForEntitlement(hasStandard));

    public static CheckoutProduct PlusProductForEntitlement(bool hasStandard) =>
        hasStandard ? CheckoutProduct.PlusAddon : CheckoutProduct.PlusBundle;

    /// <summary>Labels and shows the buy and enter-key buttons that are given.</summary>
    public static Task ApplyPurchaseUiAsync(Button? buyButton, Button? enterKeyButton, bool showEnterKey = true)
    {
        if (buyButton != null)
        {
            buyButton.Content = UpgradeButtonTextWithPrice;
            buyButton.Visibility = Visibility.Visible;
        }

        if (enterKeyButton != null)
        {
            enterKeyButton.Content = "Enter license key";
            enterKeyButton.Visibility = showEnterKey ? Visibility.Visible : Visibility.Collapsed;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Standard licence purchase: the caller's store purchase is tried; there is no web checkout,
    /// so otherwise the user is told and the answer is false. <paramref name="fromDialog"/> makes
    /// no difference in the stand-in.
    /// </summary>
    public static Task<bool> StartUpgradeAsync(Window owner, Func<Window, Task<bool>> storePurchase, bool fromDialog = false) =>
        PurchaseAsync(owner, storePurchase);

    /// <summary>Plus purchase of <paramref name="product"/>; as <see cref="StartUpgradeAsync"/>.</summary>
    public static Task<bool> StartPlusPurchaseAsync(Window owner, CheckoutProduct product,
        Func<Window, Task<bool>>? storePurchase = null, bool fromDialog = false) =>
        PurchaseAsync(owner, storePurchase);

    private static async Task<bool> PurchaseAsync(Window owner, Func<Window, Task<bool>>? storePurchase)
    {
        if (storePurchase != null && await storePurchase(owner).ConfigureAwait(true))
            return true;

        MessageBox.Show(owner, "Checkout is not available in this build.", "Purchase",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private static string WithPrice(string text, string price) =>
        string.IsNullOrWhiteSpace(price) ? text : $"{text} – {price}";
}
