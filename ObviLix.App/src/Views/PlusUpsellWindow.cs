/*
 * Presents the Plus purchase offer and adapts its buttons, prices and message to whether the user
 * already holds a Standard entitlement. ApplyOfferState runs at construction and again after each
 * purchase attempt or key entry, because either can change entitlements. The window closes with
 * DialogResult true once App.HasPlusEntitlement is true. Personal purchases run in-app through
 * PurchaseFlow; commercial ones open a payment page in the browser, and remote purchase options
 * override the built-in fallback prices and links.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObviLix.App.Services;
using ObviLix.Core.Conversion;
using ObviLix.Core.Localization;
using PmdConverter.Purchasing;

namespace ObviLix.App.Views;

public partial class PlusUpsellWindow : Window
{
    private const string PlusAddonCommercialPaymentLink = "https://buy.stripe.com/PAYMENT_LINK_PLACEHOLDER";
    private const string PlusCommercialPaymentLink = "https://shop.example/checkout/plus-commercial";

    /// <summary>
    /// The product page address gets a locale prefix chosen from the default culture of the active
    /// string catalog.
    /// </summary>
    public static string MarketingUrl => SiteLocale.Prefix(
        "https://shop.example/conversion-library",
        CultureInfo.GetCultureInfo(CatalogSelector.DefaultCultureName(Strings.ActiveCatalogId)));

    /// <summary>
    /// True when the caller passed a non-blank message; ApplyOfferState then leaves MessageText as
    /// the caller set it.
    /// </summary>
    private readonly bool _customMessage;

    public PlusUpsellWindow(string? detailMessage = null)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _customMessage = !string.IsNullOrWhiteSpace(detailMessage);
        if (_customMessage)
        {
            MessageText.Text = detailMessage;
        }

        ApplyOfferState();
    }

    /// <summary>
    /// The remote value wins unless it is null, empty or whitespace. Example: a remote value of ""
    /// gives the fallback.
    /// </summary>
    private static string OptionOr(string? remote, string fallback) =>
        string.IsNullOrWhiteSpace(remote) ? fallback : remote!;

    private void ApplyOfferState()
    {
        bool hasStandard = App.HasStandardEntitlement;
        string addonPrice = OptionOr(PurchaseBootstrap.Options?.PlusAddonPriceDisplay, "$29.95");
        // The bundle price goes through RemotePricing's own normalisation rather than the plain
        // fallback rule.
        string bundlePrice = RemotePricing.NormalizePlusBundleDisplayPrice(
            PurchaseBootstrap.Options?.PlusBundlePriceDisplay,
            "$59.90");
        string commercialAddonPrice = OptionOr(PurchaseBootstrap.Options?.PlusAddonCommercialPriceDisplay, "$150");
        string commercialBundlePrice = OptionOr(PurchaseBootstrap.Options?.PlusCommercialPriceDisplay, "$400");

        PersonalAddonPriceText.Text = Strings.Format("plus.addonPrice", addonPrice);
        PersonalBundlePriceText.Text = Strings.Format("plus.bundlePrice", bundlePrice);
        CommercialAddonPriceText.Text = Strings.Format("plus.addonPrice", commercialAddonPrice);
        CommercialLicensePriceText.Text = Strings.Format("plus.bundlePrice", commercialBundlePrice);

        // With Standard owned, only the add-on offers remain; the bundle buttons and their prices
        // are hidden.
        if (hasStandard)
        {
            PersonalAddonButton.Visibility = Visibility.Visible;
            PersonalBundleButton.Visibility = Visibility.Collapsed;
            PersonalBundlePriceText.Visibility = Visibility.Collapsed;

            CommercialAddonButton.Visibility = Visibility.Visible;
            CommercialBundleButton.Visibility = Visibility.Collapsed;
            CommercialLicensePriceText.Visibility = Visibility.Collapsed;

            if (!_customMessage)
            {
                MessageText.Text = Strings.Get("plus.messageStandardActive");
            }
        }
        else
        {
            PersonalAddonButton.Visibility = Visibility.Visible;
            PersonalBundleButton.Visibility = Visibility.Visible;
            PersonalBundlePriceText.Visibility = Visibility.Visible;

            CommercialAddonButton.Visibility = Visibility.Visible;
            CommercialBundleButton.Visibility = Visibility.Visible;
            CommercialLicensePriceText.Visibility = Visibility.Visible;

            // Without Standard, a Plus licence on its own gets a message explaining that Plus
            // needs Standard.
            if (!_customMessage && App.PlusLicenseManager.IsLicensed)
            {
                MessageText.Text = Strings.Get("plus.messagePlusNeedsStandard");
            }
        }
    }

    private async void BuyPlusAddon_Click(object sender, RoutedEventArgs e)
    {
        await StartInAppPlusAsync(CheckoutProduct.PlusAddon);
    }

    private async void BuyPlusBundle_Click(object sender, RoutedEventArgs e)
    {
        await StartInAppPlusAsync(CheckoutProduct.PlusBundle);
    }

    private async Task StartInAppPlusAsync(CheckoutProduct product)
    {
        // Standard holders are switched to the add-on whichever button was pressed, so they are
        // never charged for a bundle.
        if (App.HasStandardEntitlement)
        {
            product = CheckoutProduct.PlusAddon;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where ApplyOfferState and Close must
            // run because they touch window controls.
            await PurchaseFlow.StartPlusPurchaseAsync(this, product).ConfigureAwait(true);
            ApplyOfferState();
            // If the purchase did not grant Plus, the window stays open with a refreshed offer.
            if (App.HasPlusEntitlement)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // Any failure from the purchase flow is shown as information, and the window stays
            // open.
            MessageBox.Show(
                this,
                Strings.Format("plus.checkoutFailed", ex.Message),
                Strings.Get("plus.purchaseTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BuyPlusAddonCommercial_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(OptionOr(PurchaseBootstrap.Options?.PlusAddonCommercialStripePaymentLink,
            PlusAddonCommercialPaymentLink));
    }

    private void BuyPlusCommercial_Click(object sender, RoutedEventArgs e)
    {
        // Standard holders are sent to the commercial add-on link instead of the full commercial
        // licence.
        if (App.HasStandardEntitlement)
        {
            OpenUrl(OptionOr(PurchaseBootstrap.Options?.PlusAddonCommercialStripePaymentLink,
                PlusAddonCommercialPaymentLink));
            return;
        }

        OpenUrl(OptionOr(PurchaseBootstrap.Options?.PlusCommercialStripePaymentLink,
            PlusCommercialPaymentLink));
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        // The licence dialog is owned by this window's owner when one exists, otherwise by this
        // window.
        var dlg = new LicenseWindow { Owner = Owner ?? this };
        dlg.ShowDialog();
        ApplyOfferState();
        if (App.HasPlusEntitlement)
        {
            DialogResult = true;
            Close();
        }
    }

    private void LearnMore_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(MarketingUrl, showError: true);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenUrl(string url, bool showError = false)
    {
        try
        {
            // UseShellExecute lets the shell open the address in the default browser.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are ignored silently unless the caller asks for an error; only the
            // learn-more link does.
            if (!showError)
            {
                return;
            }

            MessageBox.Show(
                this,
                Strings.Format("plus.openBrowserFailed", url, ex.Message),
                Strings.Get("plus.openBrowserTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
