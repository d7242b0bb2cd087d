/*
 * Modal dialog that takes a license key, regroups it into hyphenated blocks of four as it is
 * typed, and passes it to the supplied LicenseManager on Activate. IsActivated and a true
 * DialogResult are set only after a successful activation. Continue Trial closes with DialogResult
 * false, and failures stay in the dialog as an inline error.
 */
using ObviLix.Core.Licensing;
using System.Windows;
using System.Windows.Controls;

namespace ObviLix.App.Views;

public partial class LicenseActivationDialog : Window
{
    private readonly LicenseManager _licenseManager;
    public bool IsActivated { get; private set; }

    public LicenseActivationDialog(LicenseManager licenseManager)
    {
        InitializeComponent();
        _licenseManager = licenseManager;

        // Format as user types: auto-insert hyphens every 4 chars
        LicenseKeyTextBox.TextChanged += (s, e) => FormatLicenseKey();

        // Focus the key input when dialog loads
        Loaded += (s, e) =>
        {
            LicenseKeyTextBox.Focus();
        };
    }

    /// <summary>
    /// Strips hyphens, upper-cases and cuts to 16 characters, then regroups. Typing "abcde" gives
    /// "ABCD-E", and a caret at 5 moves to 6 because the text grew past it. Writing the text raises
    /// TextChanged again, and that pass finds nothing to change.
    /// </summary>
    private void FormatLicenseKey()
    {
        var raw = LicenseKeyTextBox.Text.Replace("-", "").ToUpper();
        var caretIndex = LicenseKeyTextBox.CaretIndex;

        // Trim to 16 alphanumeric chars max
        if (raw.Length > 16)
            raw = raw.Substring(0, 16);

        // Insert hyphens every 4 chars
        var formatted = "";
        for (int i = 0; i < raw.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
                formatted += "-";
            formatted += raw[i];
        }

        if (formatted != LicenseKeyTextBox.Text)
        {
            LicenseKeyTextBox.TextChanged -= (s, e) => FormatLicenseKey();
            LicenseKeyTextBox.Text = formatted;
            // Keep caret near where the user was
            LicenseKeyTextBox.CaretIndex = Math.Min(formatted.Length, caretIndex + (formatted.Length > caretIndex ? 1 : 0));
            LicenseKeyTextBox.TextChanged += (s, e) => FormatLicenseKey();
        }

        // Any edit clears the previous error message.
        ErrorMessage.Text = "";
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyTextBox.Text.Trim();

        // Whitespace-only input counts as empty after Trim.
        if (string.IsNullOrEmpty(key))
        {
            ErrorMessage.Text = Core.Localization.Strings.Get("license.activation.enterKey");
            return;
        }

        try
        {
            var result = _licenseManager.Activate(key);
            if (result.Success)
            {
                IsActivated = true;
                MessageBox.Show(
                    Core.Localization.Strings.Get("license.activation.successBody"),
                    Core.Localization.Strings.Get("license.activation.successTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                // A failed result without its own message falls back to the generic invalid-key
                // text. Exceptions from Activate are shown inline and do not close the dialog.
                ErrorMessage.Text = result.ErrorMessage ?? Core.Localization.Strings.Get("license.activation.invalidKey");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage.Text = Core.Localization.Strings.Format("license.activation.failed", ex.Message);
        }
    }

    private void ContinueTrialButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
