/*
 * Lets the user enter or buy Standard and Plus license keys. Both key boxes share one keystroke
 * filter and paste handler, and each has its own prefix-aware formatter. Activation goes through
 * App.LicenseManager or App.PlusLicenseManager, then App.OnLicenseStateChanged, then a refresh of
 * the status labels and buy buttons. Persisted state is captured once in the constructor so the
 * Plus label can tell keys saved earlier from keys activated now. DialogResult tells the caller
 * whether the user may go on.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviLix.App.Purchasing;
using ObviLix.Core.Licensing;
using ObviLix.Core.Localization;
using PmdConverter.Purchasing;

namespace ObviLix.App.Views;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Set while this code writes a key box's Text. The TextChanged raised by that write then
    /// returns from FormatKeyBox at once instead of formatting again.
    /// </summary>
    private bool _isFormatting;
    /// <summary>
    /// True once any key activation or purchase has succeeded in this window; Done_Click turns it
    /// into a true DialogResult.
    /// </summary>
    private bool _activatedAnything;
    /// <summary>
    /// Set only by ActivatePlus_Click. It lets RefreshLicenseStatusUi show Plus as licensed even
    /// when Plus and Standard were not both saved on open.
    /// </summary>
    private bool _activatedPlusThisSession;
    // Snapshot of persisted state when the window opens — all UX is derived from
    // this + this session's edits, never from App.* flipping during the session.
    private readonly bool _plusSavedOnOpen;
    private readonly bool _standardSavedOnOpen;

    public LicenseWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        // Both snapshots must be taken before RefreshLicenseStatusUi below, which reads them.
        _plusSavedOnOpen = App.PlusLicenseManager.IsLicensed;
        _standardSavedOnOpen = App.HasStandardEntitlement;

        // The Standard box expects the fixed HEIC prefix; the Plus box expects whatever prefix the
        // Plus manager reports.
        WireKeyBox(StandardKeyTextBox, "HEIC");
        WireKeyBox(PlusKeyTextBox, App.PlusLicenseManager.LicensePrefix);
        RefreshLicenseStatusUi();
        Loaded += LicenseWindow_Loaded;

        // Once the trial has expired, there is no trial to continue.
        if (App.LicenseManager.GetStatus().State == LicenseState.Expired)
        {
            ContinueTrial.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each box gets its own formatter closure over its prefix. The keystroke filter and the paste
    /// handler are shared between the boxes.
    /// </summary>
    private void WireKeyBox(TextBox box, string prefix)
    {
        box.TextChanged += (_, _) => FormatKeyBox(box, prefix);
        box.PreviewKeyDown += LicenseKeyTextBox_PreviewKeyDown;
        DataObject.AddPastingHandler(box, OnPaste);
    }

    private void RefreshLicenseStatusUi()
    {
        var standard = App.HasStandardEntitlement;
        var plusSaved = App.PlusLicenseManager.IsLicensed;
        var plusEntitled = App.HasPlusEntitlement;

        StandardStatusText.Text = standard
            ? Strings.Get("license.status.licensed")
            : Strings.Get("license.status.notLicensed");
        StandardStatusText.Foreground = standard
            ? (Brush)FindResource("SuccessBrush")
            : (Brush)FindResource("TextSecondaryBrush");

        // Plus reads as licensed only with a Plus entitlement and either a Plus activation in this
        // window or both licenses saved on open. A Plus key saved on open with Standard activated
        // now matches neither, so the label falls through to the replace message.
        if (plusEntitled &&
            (_activatedPlusThisSession || (_plusSavedOnOpen && _standardSavedOnOpen)))
        {
            PlusStatusText.Text = Strings.Get("license.status.licensed");
            PlusStatusText.Foreground = (Brush)FindResource("SuccessBrush");
        }
        else if (plusSaved && !standard)
        {
            PlusStatusText.Text = Strings.Get("license.status.plusNeedsStandard");
            PlusStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        }
        else if (plusSaved)
        {
            PlusStatusText.Text = Strings.Get("license.status.plusReplace");
            PlusStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        }
        else
        {
            PlusStatusText.Text = Strings.Get("license.status.notLicensed");
            PlusStatusText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        }

        ApplyPurchaseButtons();
    }

    /// <summary>
    /// Auto-format license key as user types: prefix-XXXX-XXXX-XXXX
    /// </summary>
    private void FormatKeyBox(TextBox box, string expectedPrefix)
    {
        if (_isFormatting) return;
        // Any edit hides the previous success or error message, even when the text needs no
        // change.
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        var raw = box.Text.Replace("-", "").ToUpperInvariant();

        // Cap at prefix (4) + 12
        if (raw.Length > 16)
        {
            raw = raw[..16];
        }

        // Nothing typed yet
        if (raw.Length == 0) return;

        // Auto-fill prefix if typing starts with random chars (4 chars or fewer)
        if (!raw.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)
            && raw.Length <= 4
            && !raw.StartsWith("HEI", StringComparison.OrdinalIgnoreCase))
        {
            // Only input of four or fewer raw characters that matches neither the expected prefix
            // nor the start of HEIC gets the prefix prepended, with the caret sent to the end.
            // Typing "7" in the Standard box becomes "HEIC-7".
            _isFormatting = true;
            box.Text = expectedPrefix + "-" + raw;
            box.CaretIndex = box.Text.Length;
            _isFormatting = false;
            return;
        }

        // If prefix is complete (4+ chars), auto-insert hyphens after prefix and every 4 chars
        if (raw.Length <= 4) return;

        // Determine actual prefix (standard or plus) and insert hyphens
        var detectedPrefix = raw.StartsWith(App.PlusLicenseManager.LicensePrefix, StringComparison.OrdinalIgnoreCase)
            ? App.PlusLicenseManager.LicensePrefix
            : raw.StartsWith("HEIC", StringComparison.OrdinalIgnoreCase)
                ? "HEIC"
                : expectedPrefix;

        // The Plus prefix is tested before HEIC, so a Plus key typed into the Standard box keeps
        // its Plus prefix. Any other text gets the box's expected prefix in place of its first
        // four characters, so "ABCDE" in the Standard box becomes "HEIC-E".
        var formatted = detectedPrefix + "-";
        var rest = raw.Length > 4 ? raw[4..] : "";

        // Groups at most 12 characters after the prefix in fours: raw "HEICABCD1234" becomes
        // "HEIC-ABCD-1234".
        for (int i = 0; i < rest.Length && i < 12; i++)
        {
            if (i > 0 && i % 4 == 0)
                formatted += "-";
            formatted += rest[i];
        }

        if (formatted != box.Text)
        {
            _isFormatting = true;
            // The caret is kept by counting characters rather than positions, because hyphens
            // shift positions. Old text "HEIC-ABCDE" with the caret at 10 has 9 non-hyphen
            // characters before it. In "HEIC-ABCD-E" the ninth one ends at index 10, so the caret
            // goes to 11.
            var caretPos = box.CaretIndex;

            // Count non-hyphen chars before caret
            var nonHyphenBefore = 0;
            for (int i = 0; i < caretPos && i < box.Text.Length; i++)
            {
                if (box.Text[i] != '-') nonHyphenBefore++;
            }

            box.Text = formatted;

            // Place caret after the same number of non-hyphen chars
            var newCaret = 0;
            var nonHyphenCount = 0;
            for (int i = 0; i < formatted.Length && nonHyphenCount < nonHyphenBefore; i++)
            {
                if (formatted[i] != '-') nonHyphenCount++;
                newCaret = i + 1;
            }
            box.CaretIndex = Math.Min(formatted.Length, newCaret);
            _isFormatting = false;
        }
    }

    /// <summary>
    /// Allow Left, Right, Home, End, Delete, Backspace, Tab, Ctrl+A, Ctrl+C, Ctrl+V, Ctrl+X,
    /// Shift/Ctrl+Insert, Shift+Delete, letters and digits.
    /// </summary>
    private void LicenseKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Allow navigation/editing keys
        if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Home || e.Key == Key.End
            || e.Key == Key.Delete || e.Key == Key.Back || e.Key == Key.Tab)
            return;

        if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.Key == Key.X && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.Key == Key.Insert && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;
        if (e.Key == Key.Insert && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.Key == Key.Delete && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;

        // Allow letters and numbers
        if ((e.Key >= Key.A && e.Key <= Key.Z) ||
            (e.Key >= Key.D0 && e.Key <= Key.D9) ||
            (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
            return;

        // Everything not matched above is swallowed, including space, punctuation and the hyphen
        // key, so hyphens only come from FormatKeyBox.
        e.Handled = true;
    }

    /// <summary>
    /// When pasting, extract only letters, digits, and hyphens.
    /// </summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox box || !e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var paste = e.DataObject.GetData(DataFormats.Text) as string;
        if (string.IsNullOrEmpty(paste))
        {
            e.CancelCommand();
            return;
        }

        var filtered = new System.Text.StringBuilder();
        foreach (var c in paste)
        {
            if (char.IsLetterOrDigit(c) || c == '-')
                filtered.Append(c);
        }

        var rawFiltered = filtered.ToString().Replace("-", "").ToUpperInvariant();
        if (rawFiltered.Length > 16)
            rawFiltered = rawFiltered[..16];
        var rawExisting = box.Text.Replace("-", "").ToUpperInvariant();

        // Calculate insertion point in raw chars
        var caretInRaw = 0;
        var caretIdx = box.CaretIndex;
        for (int i = 0; i < caretIdx && i < box.Text.Length; i++)
        {
            if (box.Text[i] != '-') caretInRaw++;
        }

        // The pasted text is spliced into the raw existing key at the caret, counted in non-hyphen
        // characters. "HEIC-AB" with the caret at 7 gives 6, so pasting "cd12" yields
        // "HEICABCD12", which is then cut to 16 again.
        var newRaw = rawExisting[..Math.Min(caretInRaw, rawExisting.Length)] + rawFiltered
                     + rawExisting[Math.Min(caretInRaw, rawExisting.Length)..];

        if (newRaw.Length > 16)
            newRaw = newRaw[..16];

        // The default paste is cancelled and the text is set directly. That write raises
        // TextChanged, which runs FormatKeyBox before the caret line below.
        e.CancelCommand();
        box.Text = newRaw; // FormatKeyBox will reformat on TextChanged
        // The caret target is the old caret index plus the number of pasted raw characters,
        // clamped to the length of the formatted text.
        box.CaretIndex = Math.Min(box.Text.Length, caretIdx + rawFiltered.Length);
    }

    private void ActivateStandard_Click(object sender, RoutedEventArgs e)
    {
        var key = StandardKeyTextBox.Text.Trim();
        // An empty, whitespace-only or asterisk-containing key is refused before the manager is
        // called, and the hint shows the HEIC prefix.
        if (string.IsNullOrWhiteSpace(key) || key.Contains('*'))
        {
            ShowError(Strings.Format("license.enterStandardKey", "HEIC"));
            return;
        }

        var result = App.LicenseManager.Activate(key);
        if (!result.Success)
        {
            ShowError(result.ErrorMessage ?? Strings.Get("license.invalidStandard"));
            return;
        }

        _activatedAnything = true;
        SuccessText.Text = Strings.Get("license.standardActivated");
        SuccessText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        App.OnLicenseStateChanged();
        RefreshLicenseStatusUi();
    }

    private void ActivatePlus_Click(object sender, RoutedEventArgs e)
    {
        var key = PlusKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key) || key.Contains('*'))
        {
            ShowError(Strings.Format("license.enterPlusKey",
                App.PlusLicenseManager.LicensePrefix));
            return;
        }

        var result = App.PlusLicenseManager.Activate(key);
        if (!result.Success)
        {
            ShowError(result.ErrorMessage ?? Strings.Get("license.invalidPlus"));
            return;
        }

        _activatedAnything = true;
        _activatedPlusThisSession = true;
        // HasStandardEntitlement is read after the activation, so a Plus key activated without
        // Standard gets the message asking for Standard.
        SuccessText.Text = App.HasStandardEntitlement
            ? Strings.Get("license.plusActivated")
            : Strings.Get("license.plusSavedNeedsStandard");
        SuccessText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        App.OnLicenseStateChanged();
        RefreshLicenseStatusUi();
    }

    private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Resumes on the UI thread. IsLoaded is checked because the window can close while the
        // await is pending.
        await PurchaseFlow.ApplyPurchaseUiAsync(null, null, false).ConfigureAwait(true);
        if (IsLoaded)
        {
            ApplyPurchaseButtons();
        }
    }

    private void ApplyPurchaseButtons()
    {
        var standard = App.HasStandardEntitlement;
        // Plus counts as owned through either an entitlement or a saved Plus key, so the Plus buy
        // button is hidden in both cases. Its label still depends on the Standard entitlement.
        var plusOwned = App.HasPlusEntitlement || App.PlusLicenseManager.IsLicensed;

        SetButtonLabel(BuyStandardButton, PurchaseFlow.UpgradeButtonTextWithPrice);
        BuyStandardButton.Visibility = standard ? Visibility.Collapsed : Visibility.Visible;

        SetButtonLabel(BuyPlusButton, PurchaseFlow.PlusUpgradeButtonTextForEntitlement(standard));
        BuyPlusButton.Visibility = plusOwned ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void SetButtonLabel(Button button, string text)
    {
        button.Content = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
    }

    private async void BuyStandard_Click(object sender, RoutedEventArgs e)
    {
        await RunPurchaseAsync(
            () => PurchaseFlow.StartUpgradeAsync(this, AppPurchaseSetup.RunStorePurchaseAsync, true),
            "main.checkoutFailed");
    }

    private async void BuyPlus_Click(object sender, RoutedEventArgs e)
    {
        await RunPurchaseAsync(async () =>
        {
            // Preview configuration is ensured before the Plus product is chosen, and the product
            // depends on whether Standard is already owned.
            App.EnsurePreviewConfigured();
            var plusProduct = PurchaseFlow.PlusProductForEntitlement(App.HasStandardEntitlement);
            return await PurchaseFlow.StartPlusPurchaseAsync(this, plusProduct, null, true).ConfigureAwait(true);
        }, "main.plusCheckoutFailed");
    }

    private async Task RunPurchaseAsync(Func<Task<bool>> purchase, string errorKey)
    {
        // Both buy buttons stay disabled for the whole purchase. The finally block re-enables them
        // whether the purchase succeeded, returned false or threw.
        BuyStandardButton.IsEnabled = false;
        BuyPlusButton.IsEnabled = false;
        try
        {
            if (!await purchase().ConfigureAwait(true))
            {
                return;
            }

            _activatedAnything = true;
            App.OnLicenseStateChanged();
            RefreshLicenseStatusUi();
            // Setting DialogResult closes the modal window, and this happens only when Standard is
            // owned or the trial has not expired; otherwise the window stays open.
            if (App.HasStandardEntitlement || App.LicenseManager.GetStatus().State != LicenseState.Expired)
            {
                DialogResult = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Strings.Format(errorKey, ex.Message),
                Strings.Get("main.purchaseTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            if (IsLoaded)
            {
                BuyStandardButton.IsEnabled = true;
                BuyPlusButton.IsEnabled = true;
                ApplyPurchaseButtons();
            }
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        // True when anything was activated in this window or a Standard entitlement or saved Plus
        // key already exists; false otherwise.
        DialogResult = _activatedAnything || App.HasStandardEntitlement || App.PlusLicenseManager.IsLicensed;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        SuccessText.Visibility = Visibility.Collapsed;
    }

    private void ContinueTrial_Click(object sender, RoutedEventArgs e)
    {
        // Continuing is allowed only in the Trial state. Any other state keeps the window open and
        // shows the expired-trial error.
        if (App.LicenseManager.GetStatus().State == LicenseState.Trial)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            ShowError(Strings.Get("license.trialExpired"));
        }
    }
}
