/*
 * Connects the shared purchasing library to this app. AppPurchaseHost routes license activation,
 * license-change notices and dialog title-bar styling to App. AppPurchaseSetup registers that host
 * once, together with fixed product options and a pricing callback that can override the trial
 * file limit. The checkout locale is read from the active string catalog each time the library
 * asks for it. Configure reads PurchaseBootstrap.Options straight after setting them, so the
 * configured limit is in force even if no pricing callback ever runs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using ObviLix.App.Localization;
using ObviLix.Core.Localization;
using ObviLix.Core.Licensing;
using PmdConverter.Purchasing;
using PmdConverter.Purchasing.Localization;
using Strings = PmdConverter.Purchasing.Localization.Strings;

namespace ObviLix.App.Purchasing;

internal sealed class AppPurchaseHost : IPurchaseHost
{
	public PurchaseActivationResult ActivateLicense(string licenseKey)
	{
		// Dashes are removed and letters uppercased only to test the prefix; each manager still
		// receives the key exactly as the user typed it, dashes included.
		var normalized = licenseKey.Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
		if (normalized.StartsWith(App.PlusLicenseManager.LicensePrefix, StringComparison.Ordinal))
		{
			var plusResult = App.PlusLicenseManager.Activate(licenseKey);
			return new PurchaseActivationResult(plusResult.Success, plusResult.ErrorMessage);
		}

		var result = App.LicenseManager.Activate(licenseKey);
		return new PurchaseActivationResult(result.Success, result.ErrorMessage);
	}

	public void NotifyLicenseStateChanged() => App.OnLicenseStateChanged();

	public void ApplyDialogChrome(Window window) => App.HookTitleBarTheme(window);
}

public static class AppPurchaseSetup
{
	private static bool _configured;

	public static void Configure()
	{
		// Repeat calls do nothing. The flag is set only at the end, so if setup throws it stays
		// false and a later call tries again.
		if (_configured)
			return;

		RemotePricing.PricingApplied = pricing =>
		{
			// A remote limit always wins, even zero. Without one, the configured limit is used
			// only when it is above zero.
			if (pricing.TrialFileLimit is { } limit)
				App.LicenseManager.ApplyRemoteTrialFileLimit(limit);
			else if (PurchaseBootstrap.Options?.TrialFileLimit is > 0 and var fallback)
				App.LicenseManager.ApplyRemoteTrialFileLimit(fallback);
		};

		PurchaseBootstrap.Configure(
			new AppPurchaseHost(),
			new PurchaseProductOptions
			{
				ApiBaseUrl = "https://vendor.example",
				WebView2UserDataFolderName = @"ObviLix\WebView2\Checkout",
				StripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_STANDARD",
				LicensePriceDisplay = "$29.95",
				ProductDisplayName = "HEIC Converter",
				LicenseUseSubject = "HEIC",
				PricingPath = "/api/pricing",
				PlusBundleStripePaymentLink = "https://vendor.example/checkout/plus",
				PlusAddonStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_PLUS_ADDON",
				PlusBundlePriceDisplay = "$59.90",
				PlusAddonPriceDisplay = "$29.95",
				CommercialLicensePriceDisplay = "$250",
				CommercialStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_COMMERCIAL",
				PlusCommercialPriceDisplay = "$400",
				PlusCommercialStripePaymentLink = "https://vendor.example/checkout/plus-commercial",
				PlusAddonCommercialPriceDisplay = "$150",
				PlusAddonCommercialStripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_PLUS_ADDON_COMMERCIAL",
				TrialFileLimit = 10,
				CheckoutSuccessPath = "/app/purchase/complete",
				CheckoutCancelPath = "/app/purchase/cancel",
				AdditionalCheckoutSuccessPathContains = ["/thank-you"],
				CheckoutUiLocale = () => CheckoutLocaleName(),
			});

		// Applies the configured limit right away, so a trial limit holds even when remote pricing
		// never reports one.
		if (PurchaseBootstrap.Options.TrialFileLimit > 0)
			App.LicenseManager.ApplyRemoteTrialFileLimit(PurchaseBootstrap.Options.TrialFileLimit);

		_configured = true;
	}

	/// <summary>
	/// Store purchases are not offered; the task completes at once with false.
	/// </summary>
	public static Task<bool> RunStorePurchaseAsync(Window owner) => Task.FromResult(false);

	/// <summary>
	/// Maps the active catalog to its default culture and switches the purchasing library's Strings
	/// culture to match. Returns the trimmed name, or null when the name is blank, as for the
	/// invariant culture.
	/// </summary>
	internal static string? CheckoutLocaleName()
	{
		var culture = CultureInfo.GetCultureInfo(
			CatalogSelector.DefaultCultureName(ObviLix.Core.Localization.Strings.ActiveCatalogId));
		if (string.IsNullOrWhiteSpace(culture.Name))
			return null;

		Strings.Culture = culture;
		return culture.Name.Trim();
	}
}
