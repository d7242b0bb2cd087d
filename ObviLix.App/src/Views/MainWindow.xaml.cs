/*
 * Collects HEIC files from drag-and-drop, the folder and file pickers, and onboarding answers into
 * a map keyed by folder, shows them as a tree of checkboxes, and converts the checked files. A
 * conversion makes one pass per chosen output format through the shared conversion service. While
 * it runs, it drives a single progress bar or a strip of per-format segments, live charts, the
 * status bar and an all-time job counter. The checkboxes created by UpdateFileTree decide which
 * files a run converts, so every path that changes the file map ends by rebuilding the tree.
 * License and Plus status decide which purchase buttons, trial banner, library card and footer
 * button are shown, and are re-read after purchases, key entry and each run. Layout, theme,
 * language, naming pattern, formats, OCR and sRGB options, folders and window placement are kept
 * in application settings and restored by the constructor.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Xml.Linq;
using ObviLix.Core.Conversion;
using ObviLix.Core.Licensing;using ObviLix.Core.Localization;
using ObviLix.Core.Preview;
using ObviLix.Core.Updates;
using ObviLix.App.Purchasing;
using ObviLix.Core.Services;
using ObviLix.App.Localization;
using PmdConverter.Preview;
using PmdConverter.Purchasing;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using StackPanel = System.Windows.Controls.StackPanel;
using Orientation = System.Windows.Controls.Orientation;
using OutputFormat = ObviLix.Core.Conversion.OutputFormat;

namespace ObviLix.App.Views
{
    /// <summary>
    /// Main window for HEIC conversion
    /// </summary>
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Onboarding tour currently on screen, if any; ShowOnboardingTour disposes it before
        /// starting a new one, so only one tour overlay exists at a time.
        /// </summary>
        private ConverterUiTour? _uiTour;
        /// <summary>
        /// Shared by every run. LibraryIndexPreferredRoot and NamingPattern are reassigned before
        /// each run, and CancelInFlightWork disposes the service when the window shuts down.
        /// </summary>
        private readonly ConversionService _conversionService = new();
        private readonly DirectoryScanner _scanner = new();
        /// <summary>
        /// Loaded files grouped by each file's Directory. A list never holds two entries with the
        /// same FullPath, because every loader checks before adding.
        /// </summary>
        private readonly Dictionary<string, List<HeicFileInfo>> _filesByFolder = new();
        /// <summary>
        /// Replaced on every inline preview request, after the previous source is cancelled, so a
        /// slow preview for an earlier selection cannot overwrite a newer one.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        private readonly PreviewService _previewService = new();
        /// <summary>
        /// Rebuilt from scratch by UpdateFileTree. Its count is the total number of loaded files,
        /// and the IsChecked state of its values is what ConvertButton_Click converts.
        /// </summary>
        private readonly Dictionary<HeicFileInfo, CheckBox> _fileCheckboxes = new();
        /// <summary>
        /// Root handed to the conversion service and to the library index: the last folder scanned,
        /// the directory of a single dropped file, or the first selected file's folder. A null
        /// value becomes an empty string when a run starts.
        /// </summary>
        private string? _rootPath;
        /// <summary>
        /// Set only when an update check finds a newer release. UpdateBanner_Click opens it only
        /// when it is non-empty.
        /// </summary>
        private string? _updateDownloadUrl = "";
        /// <summary>
        /// Created only for loads that include at least one directory. A new folder load cancels
        /// and replaces the previous scan.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// True from the moment a run starts until its finally block. While true, purchase,
        /// key-entry and marketing actions return early, and loaders leave the Convert button
        /// disabled.
        /// </summary>
        private bool _isConversionRunning;
        /// <summary>
        /// Rows for the recent-library card, rebuilt by RefreshLibraryRecents.
        /// ApplyLibraryRecentsLayout shows only as many of them as fit on one line.
        /// </summary>
        private List<RecentLibraryRow> _libraryRecentRows = new();
        /// <summary>
        /// Geometry of the last chip layout. A value of -1 means no layout is cached, so the next
        /// ApplyLibraryRecentsLayout call always rebuilds.
        /// </summary>
        private int _libraryRecentColumns = -1;
        private int _libraryRecentVisible = -1;
        /// <summary>
        /// Captured when the progress dashboard hides the library card, so
        /// ExitProgressDashboardLayout knows whether to bring it back.
        /// </summary>
        private bool _libraryRecentsWasVisible;
        private CancellationTokenSource? _conversionCts;
        /// <summary>
        /// Latest chart data of the running conversion. It is kept even while the charts are hidden
        /// so that expanding them mid-run shows current numbers at once, and it is cleared when a
        /// run starts and ends.
        /// </summary>
        private ConversionChartSnapshot? _latestChartSnapshot;
        /// <summary>
        /// Stored all-time job count read when a run starts. Live progress adds the batch's
        /// successful jobs on top of it instead of writing to storage on every report.
        /// </summary>
        private long _lifetimeTotalAtConversionStart;
        private LayoutKind _layoutMode = LayoutKind.Stacked;
        /// <summary>
        /// Whether the user opened the full source card in Stacked layout. UpdateStackedCollapse
        /// shows the one-line slim bar only while this is false and files are loaded.
        /// </summary>
        private bool _sourceExpanded;
        /// <summary>DWM API for title-bar dark mode</summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttributeInt(nint hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Same DWM entry point as the int overload, declared with an unsigned ref parameter so
        /// caption color values can be passed without a cast.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttributeUint(nint hwnd, int attr, ref uint value, int size);

        /// <summary>
        /// Used only to send WM_NCACTIVATE pairs that repaint the title bar after a theme switch.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        /// <summary>
        /// Everything after InitializeComponent reads or writes named XAML elements, so that call
        /// must come first. The restore calls set controls from settings before the user can
        /// interact with them. The folder-path constructor runs this one first and then stores its
        /// path, which OnLoaded reads later because Loaded fires after both constructors finish.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            this.AttachWindowPlacement();
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;

            // Each converted output is handed to the app's library index queue together with the
            // preferred root the service holds at that moment, which ConvertButton_Click sets
            // before each run.
            _conversionService.OnConvertedOutputReady = (path, preferredRoot) =>
                App.TryEnqueueLibraryIndex(path, preferredRoot);
            RestorePersistedFolders();
            // Async void and not awaited: the constructor continues while the conversion service
            // initializes, and any warning dialog appears later.
            InitializeAsync();
            SetupDragDrop();
            UpdateThemeButton();
            SetupModeChangeHandlers();
            InitializeNamingPattern();
            // RestoreSelectedFormats hooks the change handlers only after setting the restored
            // values, so restoring does not write the settings straight back.
            RestoreSelectedFormats();
            RestoreExtractTextOcrSetting();
            RestoreConvertToSrgbSetting();
            // Reads the saved layout name and re-parents the sections into matching slots;
            // UpdateStackedCollapse then sees no files yet and shows the full source card.
            RestoreLayoutMode();
            RefreshLibraryRecents();
            CheckUpdatesToggle.IsChecked = UpdateCheckSettings.CheckOnStartup;

            if (UpdateCheckSettings.CheckOnStartup)
            {
                // Fire-and-forget; CheckForUpdateAsync catches every exception itself, so a failed
                // check cannot surface as an unobserved task error.
                _ = CheckForUpdateAsync();
            }

            // Cooperatively stop background work once the window closes so the worker
            // threads exit. The handler unsubscribes itself on first invocation.
            Closed += OnWindowClosed;
        }

        private void AttachWindowPlacement()
        {
            // The loader rebuilds a placement from the saved position, size and state strings; the
            // saver writes the window's placement back and persists immediately, storing the state
            // as "Maximized" or "Normal".
            PmdConverter.Purchasing.WindowPlacement.Attach(this,
                () => PmdConverter.Purchasing.WindowPlacement.TryLoad(
                    Settings.Default.WindowLeft,
                    Settings.Default.WindowTop,
                    Settings.Default.WindowWidth,
                    Settings.Default.WindowHeight,
                    Settings.Default.WindowState),
                placement =>
                {
                    Settings.Default.WindowLeft = placement.Left;
                    Settings.Default.WindowTop = placement.Top;
                    Settings.Default.WindowWidth = placement.Width;
                    Settings.Default.WindowHeight = placement.Height;
                    Settings.Default.WindowState = placement.Maximized ? "Maximized" : "Normal";
                    Settings.Default.Save();
                });
        }

        /// <summary>
        /// Idempotent shutdown hook. All calls swallow exceptions so a stuck CTS can never
        /// block teardown.
        /// </summary>
        public void CancelInFlightWork()
        {
            // Tokens are cancelled before the service is disposed, so work observing them can stop
            // before the service it runs on goes away. Each call has its own try so one failure
            // does not skip the rest.
            try { _conversionCts?.Cancel(); } catch { }
            try { _previewCts?.Cancel(); } catch { }
            try { _scanCts?.Cancel(); } catch { }
            try { _conversionService.Dispose(); } catch { }
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Detach so we don't fire again for this instance.
            Closed -= OnWindowClosed;
            // Cancel first, then dispose: disposing a source without cancelling would leave
            // listeners waiting on a token that never fires.
            CancelInFlightWork();

            // Dispose the CTSs we cancelled.
            try { _conversionCts?.Dispose(); } catch { }
            // Fields are nulled afterwards so later calls such as _previewCts?.Cancel() become
            // no-ops instead of touching disposed sources.
            try { _previewCts?.Dispose(); } catch { }
            try { _scanCts?.Dispose(); } catch { }
            _conversionCts = null;
            _previewCts = null;
            _scanCts = null;
        }

        /// <summary>
        /// Constructor that accepts an initial folder to load
        /// Used by context menu integration to open a folder directly
        /// </summary>
        public MainWindow(string folderPath) : this()
        {
            // Read only in OnLoaded, which runs after this assignment, so the folder is not
            // scanned before the window exists on screen.
            _initialFolderPath = folderPath;
        }

        private string? _initialFolderPath;

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // DWM attributes need a window handle, which exists from SourceInitialized on; earlier
            // calls would hit the zero-handle early return in ApplyTitleBarTheme.
            ApplyTitleBarToMatchTheme();
        }

        /// <summary>
        /// The initial folder is loaded only if it still exists, and its scan runs in the
        /// background. The purchase UI call is awaited with ConfigureAwait(true), so the banner and
        /// lifetime total updates that follow run on the UI thread.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Load the initial folder after the window is ready
            if (_initialFolderPath != null && Directory.Exists(_initialFolderPath))
            {
                _ = LoadFiles(new[] { _initialFolderPath });

                // Don't auto-convert - let user review and click Convert
            }

            await PurchaseFlow.ApplyPurchaseUiAsync(BuyButton, EnterKeyButton).ConfigureAwait(true);
            UpdateTrialBanner();
            RefreshLifetimeTotalDisplay();
        }

        /// <summary>
        /// Restore the last used output folder from settings
        /// </summary>
        private void RestorePersistedFolders()
        {
            // An output folder that has since been deleted is not restored, which leaves the text
            // box at its XAML default.
            if (!string.IsNullOrWhiteSpace(Settings.Default.LastOutputDirectory) &&
                Directory.Exists(Settings.Default.LastOutputDirectory))
            {
                OutputFolderText.Text = Settings.Default.LastOutputDirectory;
            }
        }

        /// <summary>
        /// Setup event handlers to update conflict options visibility when mode changes
        /// </summary>
        private void SetupModeChangeHandlers()
        {
            // Subscribe to mode radio button changes
            ModeMirror.Checked += (s, e) => UpdateConflictOptionsVisibility();
            // Unchecking Mirror and checking any mode both recompute the panel, so every mode
            // switch ends with a correct visibility.
            ModeMirror.Unchecked += (s, e) => UpdateConflictOptionsVisibility();
            ModeAlongside.Checked += (s, e) => UpdateConflictOptionsVisibility();
            ModeReplace.Checked += (s, e) => UpdateConflictOptionsVisibility();
        }

        private void KeepFolderStructure_Changed(object sender, RoutedEventArgs e)
        {
            UpdateConflictOptionsVisibility();
        }

        /// <summary>
        /// Update the visibility of conflict options based on current mode and settings
        /// </summary>
        private void UpdateConflictOptionsVisibility()
        {
            // Checked events can fire while XAML is still loading, before every named element has
            // been assigned; the guard makes such early calls do nothing.
            if (ConflictOptionsPanel == null || ModeMirror == null || KeepFolderStructure == null)
                return;

            bool isMirrorMode = ModeMirror.IsChecked == true;
            // Compared with false rather than negated, so an indeterminate checkbox does not count
            // as flat output.
            bool isFlatMode = KeepFolderStructure.IsChecked == false;

            // Show conflict options if Mirror mode + flat output (can cause collisions)
            ConflictOptionsPanel.Visibility = (isMirrorMode && isFlatMode) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Setup drag and drop handlers
        /// </summary>
        private void SetupDragDrop()
        {
            // Dropped items go straight into LoadFiles. Folders are scanned, HEIC files are added
            // one by one, and any other file is ignored there.
            AllowDrop = true;
            Drop += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                    _ = LoadFiles(paths);
                }
            };
            DragOver += (s, e) =>
            {
                // Marks the event handled so the copy cursor shown here is not replaced by a
                // default handler; anything that is not a file drop shows no-drop.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
                e.Handled = true;
            };
        }

        private async void InitializeAsync()
        {
            // A false result from service initialization only produces a warning dialog; the
            // window stays usable and the Convert button is not disabled here.
            if (!await _conversionService.InitializeAsync())
            {
                MessageBox.Show(
                    Strings.Get("main.imageMagickMissing"),
                    Strings.Get("main.imageMagickRequired"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Sets purchase chrome for each license state. Licensed with Plus hides all marketing;
        /// Licensed without Plus offers the Plus add-on and a Plus key entry; Trial shows files
        /// remaining against the limit; Expired tints the banner and shows the expired text. Any
        /// other state throws. The closing ApplyLibraryChrome recomputes the footer button from
        /// Plus and search-trial status, so the footer visibility set in the branches is only
        /// provisional.
        /// </summary>
        internal void UpdateTrialBanner()
        {
            var status = App.LicenseManager.GetStatus();
            var plusLicensed = App.HasPlusEntitlement;

            switch (status.State)
            {
                case LicenseState.Licensed:
                    if (plusLicensed)
                    {
                        HidePurchaseMarketingChrome();
                        LibraryFooterButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TrialText.Text = Strings.Get("main.standardLicensed");
                        BuyButton.Visibility = Visibility.Collapsed;
                        BuyPlusButton.Visibility = Visibility.Visible;
                        // The add-on price is requested with entitlement true, meaning the user
                        // already owns Standard; ApplyUnlicensedPurchaseButtons asks with false
                        // for the full Plus price.
                        BuyPlusButton.Content = Strings.Format("main.purchasePlusAddonPrice", PurchaseFlow.PlusPriceDisplayForEntitlement(true));
                        EnterKeyButton.Content = Strings.Get("main.enterPlusKey");
                        LibraryFooterButton.Visibility = Visibility.Collapsed;
                        ApplyPurchaseChromeLayout(showMarketing: true);
                    }
                    break;
                case LicenseState.Trial:
                    TrialText.Text = Strings.Format("main.trialMode", status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit);
                    ApplyUnlicensedPurchaseButtons();
                    LibraryFooterButton.Visibility = Visibility.Collapsed;
                    ApplyPurchaseChromeLayout(showMarketing: true);
                    break;
                case LicenseState.Expired:
                    TrialBanner.Background = new SolidColorBrush(Color.FromRgb(248, 215, 218));
                    TrialText.Text = Strings.Get("main.trialExpired");
                    ApplyUnlicensedPurchaseButtons();
                    LibraryFooterButton.Visibility = Visibility.Collapsed;
                    ApplyPurchaseChromeLayout(showMarketing: true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
            }

            ApplyLibraryChrome();
        }

        private void ApplyUnlicensedPurchaseButtons()
        {
            // Shared by the Trial and Expired branches: both buy buttons visible, and the key
            // button labelled for a general license key rather than a Plus key.
            BuyButton.Content = Strings.Format("main.purchaseStandardPrice", LicensePriceDisplay);
            BuyButton.Visibility = Visibility.Visible;
            BuyPlusButton.Visibility = Visibility.Visible;
            BuyPlusButton.Content = Strings.Format("main.purchasePlusPrice", PurchaseFlow.PlusPriceDisplayForEntitlement(false));
            EnterKeyButton.Content = Strings.Get("main.enterLicenseKey");
        }

        /// <summary>
        /// Falls back to a built-in price string when purchase options are missing or their display
        /// value is blank, so the buy button always shows a price.
        /// </summary>
        private static string LicensePriceDisplay =>
            string.IsNullOrWhiteSpace(PurchaseBootstrap.Options?.LicensePriceDisplay)
                ? "$29.95"
                : PurchaseBootstrap.Options!.LicensePriceDisplay;

        private void HidePurchaseMarketingChrome()
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            ShowPurchaseChromeButton.Visibility = Visibility.Collapsed;
            HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
            LearnAboutPlusButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With marketing hidden by the user, only the Show button remains. Otherwise the banner
        /// and the Learn-about-Plus link appear, plus the Hide button when collapsing is allowed.
        /// Passing false collapses everything, including the Show button.
        /// </summary>
        private void ApplyPurchaseChromeLayout(bool showMarketing)
        {
            if (!showMarketing)
            {
                HidePurchaseMarketingChrome();
                return;
            }

            var hideUnentitledMarketing = PurchaseChromeSettings.ShouldHideUnentitledMarketing;
            ShowPurchaseChromeButton.Visibility = hideUnentitledMarketing
                ? Visibility.Visible
                : Visibility.Collapsed;
            LearnAboutPlusButton.Visibility = !hideUnentitledMarketing
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (hideUnentitledMarketing)
            {
                TrialBanner.Visibility = Visibility.Collapsed;
                HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
                return;
            }

            TrialBanner.Visibility = Visibility.Visible;
            HidePurchaseChromeButton.Visibility = PurchaseChromeSettings.CanCollapse
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void LearnAboutPlus_Click(object sender, RoutedEventArgs e)
        {
            // Marketing links are inert during a conversion, matching the disabled purchase
            // buttons.
            if (_isConversionRunning)
                return;

            try
            {
                // UseShellExecute is needed for a URL to open in the default browser instead of
                // being treated as an executable; a failure is reported with the URL so it can be
                // opened by hand.
                Process.Start(new ProcessStartInfo(PlusUpsellWindow.MarketingUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Strings.Format("main.openPlusPageFailed", PlusUpsellWindow.MarketingUrl, ex.Message),
                    Strings.Get("main.openBrowserTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void HidePurchaseChrome_Click(object sender, RoutedEventArgs e)
        {
            // When collapsing is not allowed the click does nothing, which keeps the setting from
            // being flipped by a stale button.
            if (!PurchaseChromeSettings.CanCollapse)
                return;

            // UpdateTrialBanner re-reads the flag through PurchaseChromeSettings and rebuilds the
            // chrome for the current license state.
            PurchaseChromeSettings.IsCollapsed = true;
            UpdateTrialBanner();
        }

        private void ShowPurchaseChrome_Click(object sender, RoutedEventArgs e)
        {
            PurchaseChromeSettings.IsCollapsed = false;
            UpdateTrialBanner();
        }

        /// <summary>
        /// Toggled together at the start and end of a run so no purchase flow can start while files
        /// are being written.
        /// </summary>
        private void SetPurchaseCtasEnabled(bool enabled)
        {
            BuyButton.IsEnabled = enabled;
            BuyPlusButton.IsEnabled = enabled;
            LearnAboutPlusButton.IsEnabled = enabled;
            EnterKeyButton.IsEnabled = enabled;
            ShowPurchaseChromeButton.IsEnabled = enabled;
        }
        
        private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // IncludeSubfolders is copied into the dialog so it matches the main window's
            // checkbox.
            var dialog = new FolderBrowserDialog
            {
                Owner = this,
                IncludeSubfolders = IncludeSubfolders.IsChecked == true
            };
            
            if (!string.IsNullOrWhiteSpace(Settings.Default.LastInputDirectory) &&
                Directory.Exists(Settings.Default.LastInputDirectory))
            {
                dialog.InitialPath = Settings.Default.LastInputDirectory;
            }
            
            // The chosen folder becomes the next starting point for both browse dialogs and is
            // scanned with the current subfolder and add-to-existing options.
            if (dialog.ShowDialog() == true)
            {
                if (!string.IsNullOrEmpty(dialog.SelectedPath))
                {
                    Settings.Default.LastInputDirectory = dialog.SelectedPath;
                    Settings.Default.Save();
                    
                    _ = LoadFiles(new[] { dialog.SelectedPath });
                }
            }
        }
        
        /// <summary>
        /// Browse for individual HEIC files using modern dark themed selector
        /// </summary>
        private void BrowseFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens in the last input directory if it still exists. On confirm, the first selected
            // file's folder is remembered and the selection is merged without a scan.
            var dialog = new FileSelectorDialog
            {
                Owner = this
            };
            
            if (!string.IsNullOrWhiteSpace(Settings.Default.LastInputDirectory) &&
                Directory.Exists(Settings.Default.LastInputDirectory))
            {
                dialog.InitialPath = Settings.Default.LastInputDirectory;
            }
            
            if (dialog.ShowDialog() == true && dialog.SelectedFiles.Count > 0)
            {
                var firstFile = dialog.SelectedFiles[0];
                var directory = Path.GetDirectoryName(firstFile.FullPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Settings.Default.LastInputDirectory = directory;
                    Settings.Default.Save();
                }
                
                LoadFilesFromSelection(dialog.SelectedFiles);
            }
        }
        
        private void BrowseOutputButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker starts at the folder shown in the text box when it exists, otherwise at
            // the last saved output folder.
            var currentOutput = !string.IsNullOrWhiteSpace(OutputFolderText.Text) &&
                                 Directory.Exists(OutputFolderText.Text)
                ? OutputFolderText.Text
                : Settings.Default.LastOutputDirectory;

            var selectedPath = OutputFolderPicker.Pick(this, currentOutput);
            if (string.IsNullOrEmpty(selectedPath))
                return;

            // The pick is shown and persisted at once. Mirror mode is then selected because
            // ConvertButton_Click only uses the output folder in Mirror mode.
            OutputFolderText.Text = selectedPath;
            Settings.Default.LastOutputDirectory = selectedPath;
            Settings.Default.Save();

            // Auto-select Mirror mode when user picks custom output folder
            ModeMirror.IsChecked = true;
        }
        
        /// <summary>
        /// Unless Add-to-existing is checked, the file map is reset first. Only loads containing a
        /// directory get a fresh scan token and the scanning spinner; loads made only of files use
        /// CancellationToken.None. Paths are processed in order, and _rootPath ends up as the last
        /// folder or file directory seen. The finally block always hides the spinner, rebuilds the
        /// tree and re-enables Convert when files exist, even when a scan is cancelled and the
        /// method returns early.
        /// </summary>
        private async Task LoadFiles(string[] paths)
        {
            // Clear existing files
            if (AddToExisting.IsChecked != true)
            {
                // Resetting clears checkboxes too, so the tree rebuilt in finally starts from only
                // the new paths.
                _filesByFolder.Clear();
                _fileCheckboxes.Clear();
                _rootPath = null;
            }

            var includeSubfolders = IncludeSubfolders.IsChecked == true;

            // Show a spinner while the scan is in progress. Skipped for
            // single-file-only drops since those return effectively instantly.
            var anyDirectory = paths.Any(Directory.Exists);
            // Cancelling and disposing the previous scan here makes an older, slower scan end with
            // OperationCanceledException rather than merging its results after the new load.
            if (anyDirectory)
            {
                _scanCts?.Cancel();
                _scanCts?.Dispose();
                _scanCts = new CancellationTokenSource();
            }
            // For loads made only of files there is no token source, so the loop cannot be
            // cancelled; those loads finish almost at once.
            var ct = _scanCts?.Token ?? CancellationToken.None;

            try
            {
                if (anyDirectory)
                {
                    ConvertButton.IsEnabled = false;
                    ShowScanningStatus(includeSubfolders
                        ? Strings.Get("main.scanningSubfolders")
                        : Strings.Get("main.scanningFolder"));
                }

                // Created on the UI thread so reports are posted back to it; ReportScanProgress
                // still marshals itself in case a report arrives on another thread.
                var progress = new Progress<ScanProgress>(ReportScanProgress);

                foreach (var path in paths)
                {
                    // Checked between paths so a superseded load stops before scanning its next
                    // folder.
                    if (ct.IsCancellationRequested) break;

                    if (Directory.Exists(path))
                    {
                        _rootPath = path;
                        List<HeicFileInfo> files;
                        try
                        {
                            // ConfigureAwait(true) keeps the merge below on the UI thread, which
                            // owns _filesByFolder and the tree.
                            files = await _scanner.ScanDirectoryAsync(path, includeSubfolders, progress, ct).ConfigureAwait(true);
                        }
                        catch (OperationCanceledException)
                        {
                            // User started a new scan or closed the window — exit quietly.
                            return;
                        }

                        foreach (var file in files)
                        {
                            var dir = file.Directory;
                            if (!_filesByFolder.ContainsKey(dir))
                                _filesByFolder[dir] = new List<HeicFileInfo>();

                            // Deduplicates by FullPath within the folder's list, so dropping the
                            // same folder twice with Add-to-existing checked does not list its
                            // files twice.
                            if (!(from f in _filesByFolder[dir]
                                  where f.FullPath == file.FullPath
                                  select f).Any())
                            {
                                _filesByFolder[dir].Add(file);
                            }
                        }
                    }
                    else if (File.Exists(path) && DirectoryScanner.IsHeicFile(path))
                    {
                        // Handle individual file
                        _rootPath = Path.GetDirectoryName(path) ?? path;
                        // A null result is skipped quietly, so a dropped file that GetFileInfo
                        // cannot describe never reaches the tree.
                        var fileInfo = _scanner.GetFileInfo(path, _rootPath);
                        if (fileInfo != null)
                        {
                            var dir = fileInfo.Directory;
                            if (!_filesByFolder.ContainsKey(dir))
                                _filesByFolder[dir] = new List<HeicFileInfo>();

                            if (!(from f in _filesByFolder[dir]
                                  where f.FullPath == fileInfo.FullPath
                                  select f).Any())
                            {
                                _filesByFolder[dir].Add(fileInfo);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return on cancellation, so the spinner
                // never stays visible.
                HideScanningStatus();
                // Update UI once after processing – either after the scan completed or
                // was cancelled.
                UpdateFileTree();

                // Re-enable the Convert button based on whether there's anything to
                // convert, unless a conversion is running.
                if (!_isConversionRunning)
                {
                    // _fileCheckboxes was just rebuilt, so its count is the number of loaded
                    // files; during a run the button is left for the run's own finally block to
                    // re-enable.
                    ConvertButton.IsEnabled = _fileCheckboxes.Count > 0;
                }
            }
        }

        // ---------- Scanning progress UI helpers ----------

        private void ShowScanningStatus(string message)
        {
            // Surface in two places: the scanning panel and the status bar at the bottom
            // of the window.
            if (ScanningStatusPanel != null)
            {
                // The element checks guard calls made before the named elements are available.
                ScanningStatusPanel.Visibility = Visibility.Visible;
            }
            if (ScanningStatusText != null)
            {
                ScanningStatusText.Text = message;
            }
            if (StatusText != null)
            {
                StatusText.Text = message;
            }
        }

        private void HideScanningStatus()
        {
            if (ScanningStatusPanel != null)
            {
                ScanningStatusPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so a worker that reports blocks until the labels are
        /// updated. The call then re-enters this method on the UI thread.
        /// </summary>
        private void ReportScanProgress(ScanProgress progress)
        {
            // Marshal to the UI thread; the scanner may report from a worker thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReportScanProgress(progress));
                return;
            }

            // Trailing separators are trimmed so a path ending in a separator still yields its
            // last folder name; when no name remains, as for a drive root, the full path is shown
            // instead.
            var folderName = Path.GetFileName(progress.CurrentDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(folderName))
            {
                folderName = progress.CurrentDirectory;
            }

            // The count is passed twice: once to choose the plural form and once as the value
            // shown in the text.
            var filesText = Strings.Plural("main.filesFound", progress.FilesFound, progress.FilesFound);
            var line = Strings.Format("main.scanningProgress", folderName, filesText);
            if (ScanningStatusText != null)
            {
                ScanningStatusText.Text = line;
            }
            if (StatusText != null)
            {
                StatusText.Text = line;
            }
        }

        /// <summary>
        /// Same reset rule as LoadFiles, but synchronous, since the dialog already built the file
        /// info objects. _rootPath is taken from the first file only when nothing set it before, so
        /// adding files to an existing folder load keeps that folder as root.
        /// </summary>
        private void LoadFilesFromSelection(List<HeicFileInfo> files)
        {
            if (AddToExisting.IsChecked != true)
            {
                _filesByFolder.Clear();
                _fileCheckboxes.Clear();
                _rootPath = null;
            }
            
            // Group selected files by their directory
            foreach (var file in files)
            {
                // Files are grouped by their own Directory, so a selection spanning folders shows
                // one tree node per folder.
                var dir = file.Directory;
                
                // Set root path to first file's directory if not already set
                if (_rootPath == null)
                {
                    _rootPath = dir;
                }
                
                if (!_filesByFolder.ContainsKey(dir))
                    _filesByFolder[dir] = new List<HeicFileInfo>();

                if (!(from f in _filesByFolder[dir]
                      where f.FullPath == file.FullPath
                      select f).Any())
                {
                    _filesByFolder[dir].Add(file);
                }
            }
            
            UpdateFileTree();
            if (!_isConversionRunning)
                ConvertButton.IsEnabled = _fileCheckboxes.Count > 0;
        }

        /// <summary>
        /// Clears the tree and the checkbox map, then recreates one checked checkbox per file. Any
        /// rebuild therefore re-checks every file, and earlier deselections are lost. The counters,
        /// drop-zone summary, stacked collapse state and status line are all derived from
        /// _filesByFolder here.
        /// </summary>
        private void UpdateFileTree()
        {
            FileTreeView.Items.Clear();
            _fileCheckboxes.Clear();

            // Counts come from the map, not the tree, so they are correct before the tree items
            // are created.
            var totalFiles = _filesByFolder.Values.Sum(f => f.Count);
            var totalFolders = _filesByFolder.Count;

            EmptyMessage.Visibility = totalFiles == 0 ? Visibility.Visible : Visibility.Collapsed;
            FileCountText.Text = totalFiles == 0 ? "" : Strings.Format(
                "main.filesFoundInFolders",
                Strings.Plural("files.selected", totalFiles, totalFiles),
                Strings.Plural("main.foldersCount", totalFolders, totalFolders));
            
            // Update drop zone summary
            UpdateDropZoneSummary(totalFiles);
            // Refresh stacked-collapse visibility based on whether there are any files.
            UpdateStackedCollapse();

            // Folders are ordered by full path and files by name, so the tree order does not
            // depend on scan or drop order.
            foreach (var folderKvp in _filesByFolder.OrderBy(k => k.Key))
            {
                var folderPath = folderKvp.Key;
                var folderName = Path.GetFileName(folderPath);
                if (string.IsNullOrEmpty(folderName))
                    folderName = folderPath;

                // Create folder item with minimal height
                var folderItem = new TreeViewItem
                {
                    IsExpanded = true
                };

                var folderHeader = new StackPanel { Orientation = Orientation.Horizontal };
                folderHeader.Children.Add(new TextBlock 
                { 
                    Text = "📁", 
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                folderHeader.Children.Add(new TextBlock
                {
                    Text = folderName,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });

                folderItem.Header = folderHeader;

                // Add files
                foreach (var file in folderKvp.Value.OrderBy(f => f.FileName))
                {
                    var fileItem = new TreeViewItem();
                    
                    var fileHeader = new StackPanel { Orientation = Orientation.Horizontal };

                    var checkbox = new CheckBox
                    {
                        IsChecked = true,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    // The file info object is the key ConvertButton_Click reads back, so the tree
                    // and the map share the same instances.
                    _fileCheckboxes[file] = checkbox;

                    fileHeader.Children.Add(checkbox);
                    fileHeader.Children.Add(new TextBlock
                    {
                        Text = file.FileName,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    fileHeader.Children.Add(new TextBlock
                    {
                        Text = Strings.Format("main.fileSizeParen", FormatFileSize(file.FileSize)),
                        Opacity = 0.6,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    fileItem.Header = fileHeader;
                    // The Tag lets selection handlers get the file from a tree item without
                    // looking it up again.
                    fileItem.Tag = file;

                    folderItem.Items.Add(fileItem);
                }

                FileTreeView.Items.Add(folderItem);
            }

            // The status line uses the same plural resource as the file counter, so both show the
            // same number.
            StatusText.Text = totalFiles == 0
                ? Strings.Get("main.ready")
                : Strings.Format("main.filesReady", Strings.Plural("files.selected", totalFiles, totalFiles));
        }

        /// <summary>
        /// With no files, the empty prompt shows and the method returns before Min and Max run,
        /// since those would throw on an empty sequence.
        /// </summary>
        private void UpdateDropZoneSummary(int totalFiles)
        {
            if (totalFiles == 0)
            {
                DropZoneEmpty.Visibility = Visibility.Visible;
                DropZoneSummary.Visibility = Visibility.Collapsed;
                return;
            }

            DropZoneEmpty.Visibility = Visibility.Collapsed;
            DropZoneSummary.Visibility = Visibility.Visible;

            // Calculate stats
            var allFiles = _filesByFolder.Values.SelectMany(f => f).ToList();
            // Totals cover every loaded file, checked or not; unchecking files does not change the
            // summary.
            var fileCount = allFiles.Count;
            var totalSize = allFiles.Sum(f => f.FileSize);
            
            // Get the covered month range
            var minDate = allFiles.Min(f => f.LastWriteTime);
            var maxDate = allFiles.Max(f => f.LastWriteTime);
            // Months are compared by their formatted text, so files all written in one month show
            // a single month instead of a range.
            var dateRange = minDate.ToString("MMM yyyy") == maxDate.ToString("MMM yyyy")
                ? minDate.ToString("MMM yyyy")
                : Strings.Format("main.dateRangeSpan", minDate.ToString("MMM yyyy"), maxDate.ToString("MMM yyyy"));
            
            SummaryFileCount.Text = fileCount.ToString();
            SummaryTotalSize.Text = FormatFileSize(totalSize);
            SummaryDateRange.Text = dateRange;
        }

        /// <summary>
        /// Uses 1024-based units with one decimal. For example 1,536 bytes gives 1.5 with the KB
        /// format, 5,242,880 bytes gives 5.0 with the MB format, and anything under 1 KB still
        /// shows as a fraction of a KB.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes >= 1024 * 1024 * 1024)
                return Strings.Format("main.sizeGB", (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F1"));
            if (bytes >= 1024 * 1024)
                return Strings.Format("main.sizeMB", (bytes / (1024.0 * 1024.0)).ToString("F1"));
            return Strings.Format("main.sizeKB", (bytes / 1024.0).ToString("F1"));
        }

        private void PreviewToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Can fire during XAML load before the pane exists.
            if (PreviewPane == null) return;
            var show = PreviewToggle.IsChecked == true;
            if (show)
            {
                // Showing gives the splitter and pane fixed widths of 5 and 300; hiding sets both
                // columns to zero so the tree takes the full width.
                PreviewSplitterCol.Width = new GridLength(5);
                PreviewCol.Width = new GridLength(300);
                PreviewSplitter.Visibility = Visibility.Visible;
                PreviewPane.Visibility = Visibility.Visible;
                // load currently selected item
                if (FileTreeView.SelectedItem is TreeViewItem selectedItem &&
                    selectedItem.Tag is HeicFileInfo selectedFile)
                    _ = LoadInlinePreviewAsync(selectedFile);
            }
            else
            {
                PreviewSplitterCol.Width = new GridLength(0);
                PreviewCol.Width = new GridLength(0);
                PreviewSplitter.Visibility = Visibility.Collapsed;
                PreviewPane.Visibility = Visibility.Collapsed;
                InlinePreviewImage.Source = null;
                // Hiding also cancels any pending preview load, so it cannot refill the hidden
                // image.
                _previewCts?.Cancel();
            }
        }

        private void FileTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            if (PreviewToggle.IsChecked != true) return;
            // Only file items carry a HeicFileInfo in Tag, so selecting a folder node leaves the
            // current preview in place.
            if (e.NewValue is TreeViewItem { Tag: HeicFileInfo file })
                _ = LoadInlinePreviewAsync(file);
        }

        private async Task LoadInlinePreviewAsync(HeicFileInfo file)
        {
            // The previous source is cancelled before a new one replaces it, so at most one
            // preview load owns the pane.
            _previewCts?.Cancel();
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            PreviewLoading.Text = Strings.Get("main.loading");
            PreviewLoading.Visibility = Visibility.Visible;
            InlinePreviewImage.Source = null;
            PreviewFileName.Text = file.FileName;
            PreviewDimensions.Text = "";
            PreviewSize.Text = FormatFileSize(file.FileSize);

            try
            {
                // The preview image is requested at size 600. It and the metadata are fetched
                // together, so the wait is the slower of the two rather than their sum.
                var previewTask = _previewService.GeneratePreviewAsync(file.FullPath, 600, token);
                var metaTask = _previewService.GetBasicMetadataAsync(file.FullPath, token);
                await Task.WhenAll(previewTask, metaTask);
                // Re-checked after the wait because a newer selection may have cancelled this
                // load; returning avoids writing stale results.
                if (token.IsCancellationRequested) return;

                var bytes = await previewTask;
                var meta = await metaTask;

                // The list pattern matches only a non-null, non-empty array, so an empty result
                // falls through to the failure text below.
                if (bytes is [_, ..])
                {
                    var bitmap = new BitmapImage();
                    using (var stream = new MemoryStream(bytes))
                    {
                        bitmap.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, which allows the stream
                        // to be disposed right after; Freeze makes the bitmap immutable.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }
                    InlinePreviewImage.Source = bitmap;
                }

                // Dimensions are shown only when both are positive, so missing metadata leaves the
                // line blank.
                if (meta.Width > 0 && meta.Height > 0)
                    PreviewDimensions.Text = Strings.Format("main.previewDimensions", meta.Width, meta.Height);

                if (bytes is [_, ..])
                    PreviewLoading.Visibility = Visibility.Collapsed;
                else
                {
                    PreviewLoading.Text = Strings.Get("main.previewFailed");
                    PreviewLoading.Visibility = Visibility.Visible;
                }
            }
            catch (OperationCanceledException) { /* a newer selection superseded this one */ }
            catch (Exception ex)
            {
                // Log so a missing preview can be diagnosed.
                PreviewLog.Write($"Main window preview failed for '{file.FullPath}': {ex}");
                // A load that has been superseded keeps quiet even after an error, so it does not
                // overwrite the newer load's UI.
                if (token.IsCancellationRequested) return;
                PreviewLoading.Text = Strings.Get("main.previewFailed");
                PreviewLoading.Visibility = Visibility.Visible;
            }
        }

        // ---------- Selection helpers ----------

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the checkboxes change; the file map and the counts stay as they are.
            foreach (var checkbox in _fileCheckboxes.Values)
                checkbox.IsChecked = true;
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var checkbox in _fileCheckboxes.Values)
                checkbox.IsChecked = false;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Drops every loaded file no matter what Add-to-existing says, then rebuilds the empty
            // tree and drop zone.
            _filesByFolder.Clear();
            _fileCheckboxes.Clear();
            _rootPath = null;
            UpdateFileTree();
        }

        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            // After toggling, the button label flips and the layout buttons are restyled because
            // their brushes are theme resources. The DWM caption is reapplied and then forced to
            // repaint, since Windows does not redraw the title bar on its own.
            ThemeManager.ToggleTheme();
            UpdateThemeButton();
            UpdateLayoutButtons();
            ApplyTitleBarToMatchTheme();
            ForceTitleBarRedraw();
        }

        private void UpdateThemeButton()
        {
            // The label names the theme a click switches to, not the current one.
            ThemeButton.Content = ThemeManager.IsDarkMode
                ? Strings.Get("main.themeLight")
                : Strings.Get("main.themeDark");
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                Style = (Style)FindResource("ModernContextMenu")
            };

            // The automatic entry is checked when the saved override asks for automatic selection;
            // otherwise the entry whose code matches the override, compared case-insensitively, is
            // checked.
            var activeCatalog = Strings.ActiveCatalogId;
            var overrideCode = LanguageFile.Read();
            var isAutomatic = CatalogSelector.IsAutomatic(overrideCode);

            AddLanguageItem(menu, Strings.Get("language.matchWindows"), "auto", isAutomatic);
            // Fixed list of offered language codes; each label combines the code, the active
            // catalog and the language's own name.
            foreach (var code in new[] { "en", "es", "fr", "de", "da", "nb", "sv", "fi", "pt-BR", "nl", "it", "ja", "ko" })
            {
                var label = LanguageMenuLabels.Format(code, activeCatalog, Strings.Get("language.exonym." + code));
                // An explicit override is only checked when automatic selection is off.
                var isChecked = !isAutomatic && string.Equals(overrideCode, code, StringComparison.OrdinalIgnoreCase);
                AddLanguageItem(menu, label, code, isChecked);
            }

            menu.PlacementTarget = LanguageButton;
            menu.IsOpen = true;
        }

        private void AddLanguageItem(ContextMenu menu, string label, string code, bool isChecked)
        {
            var item = new MenuItem
            {
                Header = label,
                Style = (Style)FindResource("ModernMenuItem"),
                IsCheckable = true,
                IsChecked = isChecked
            };
            // Choosing any entry, including the one already checked, saves it and restarts the app
            // to apply it.
            item.Click += (_, _) => LanguageRestart.ApplyAndRestart(code);
            menu.Items.Add(item);
        }

        /// <summary>
        /// Layout mode of the Source/Output/Summary/Files sections. The section
        /// XAML stays authored once and only re-parents between slots.
        /// </summary>
        private enum LayoutKind { Stacked, Columns, Split }

        private void RestoreLayoutMode()
        {
            // Unknown or empty saved values fall back to Stacked, matching the field's initial
            // value.
            _layoutMode = Settings.Default.LayoutMode switch
            {
                "Columns" => LayoutKind.Columns,
                "Split" => LayoutKind.Split,
                _ => LayoutKind.Stacked
            };
            // The field already equals the mode, but ApplyLayout's short-circuit also requires the
            // sections to be mounted, so this first call still moves them into their slots.
            ApplyLayout(_layoutMode);
        }

        /// <summary>Move a section out of its old parent (ContentControl/Panel/Border/Decorator) into a slot.</summary>
        private static void MoveSection(FrameworkElement section, ContentControl target)
        {
            // Returning when the section is already in the target avoids a detach and reattach,
            // which would leave it briefly without a parent.
            if (section is null || target is null) return;
            if (ReferenceEquals(target.Content, section)) return;
            // Detach from any previous host; an element can only have one logical parent.
            var parent = section.Parent;
            // Border is handled before Decorator only because it comes first; both clear Child.
            // Parents of other kinds are not detached here.
            switch (parent)
            {
                case ContentControl cc: cc.Content = null; break;
                case Panel p: p.Children.Remove(section); break;
                case Border b: b.Child = null; break;
                case Decorator d: d.Child = null; break;
            }
            target.Content = section;
        }

        /// <summary>
        /// The source section alone is checked, as a marker that the whole layout is mounted, since
        /// ApplyLayout always moves all four sections together.
        /// </summary>
        private bool IsLayoutMounted(LayoutKind mode)
        {
            return mode switch
            {
                LayoutKind.Stacked => ReferenceEquals(SlotStkSource?.Content, SecSource),
                LayoutKind.Columns => ReferenceEquals(SlotColSource?.Content, SecSource),
                LayoutKind.Split => ReferenceEquals(SlotSplSource?.Content, SecSource),
                _ => false
            };
        }

        /// <summary>
        /// Does nothing while SectionStash is null. When the mode is unchanged and already mounted,
        /// it only restyles. Otherwise it shows the matching layout container, moves the four
        /// sections into that layout's slots with the file tree hidden, restores the tree's
        /// visibility in finally even if a move throws, and saves the mode name that
        /// RestoreLayoutMode parses back.
        /// </summary>
        private void ApplyLayout(LayoutKind mode)
        {
            if (SectionStash is null) return;
            // Already mounted: only refresh the button styling and collapse state.
            if (_layoutMode == mode && IsLayoutMounted(mode))
            {
                UpdateLayoutButtons();
                UpdateStackedCollapse();
                return;
            }

            _layoutMode = mode;
            // Exactly one of the three layout containers is visible at a time.
            LayoutStacked.Visibility = mode == LayoutKind.Stacked ? Visibility.Visible : Visibility.Collapsed;
            LayoutColumns.Visibility = mode == LayoutKind.Columns ? Visibility.Visible : Visibility.Collapsed;
            LayoutSplit.Visibility = mode == LayoutKind.Split ? Visibility.Visible : Visibility.Collapsed;

            // Hide the tree while the sections are re-parented.
            var savedTreeVis = FileTreeView.Visibility;
            // The tree's previous visibility is saved and restored, so hiding it during the moves
            // does not override an empty-state hide.
            FileTreeView.Visibility = Visibility.Collapsed;
            try
            {
                switch (mode)
                {
                    case LayoutKind.Stacked:
                        MoveSection(SecSource, SlotStkSource);
                        MoveSection(DropZone, SlotStkSummary);
                        MoveSection(SecFiles, SlotStkFiles);
                        MoveSection(SecOutput, SlotStkOutput);
                        break;
                    case LayoutKind.Columns:
                        MoveSection(SecSource, SlotColSource);
                        MoveSection(SecOutput, SlotColOutput);
                        MoveSection(DropZone, SlotColSummary);
                        MoveSection(SecFiles, SlotColFiles);
                        break;
                    case LayoutKind.Split:
                        MoveSection(SecSource, SlotSplSource);
                        MoveSection(DropZone, SlotSplSummary);
                        MoveSection(SecFiles, SlotSplFiles);
                        MoveSection(SecOutput, SlotSplOutput);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
            }
            finally
            {
                FileTreeView.Visibility = savedTreeVis;
            }

            UpdateLayoutButtons();
            UpdateStackedCollapse();
            // Enum names match the strings RestoreLayoutMode switches on.
            Settings.Default.LayoutMode = mode.ToString();
            Settings.Default.Save();
        }

        private void UpdateLayoutButtons()
        {
            var accentBrush = TryFindResource("SelectedBrush") as Brush;
            var mutedBrush = TryFindResource("SecondaryForegroundBrush") as Brush;
            // Local helper: the active button gets the accent brush, or steel blue if the resource
            // is missing, with white text; inactive buttons are transparent with the muted
            // foreground.
            void Style(Button? button, bool active)
            {
                if (button is null) return;
                button.Background = active ? (accentBrush ?? Brushes.SteelBlue) : Brushes.Transparent;
                button.Foreground = active ? Brushes.White : mutedBrush;
            }
            Style(BtnLayoutStacked, _layoutMode == LayoutKind.Stacked);
            Style(BtnLayoutColumns, _layoutMode == LayoutKind.Columns);
            Style(BtnLayoutSplit, _layoutMode == LayoutKind.Split);
        }

        /// <summary>
        /// On small windows the full source card eats vertical space and pushes the
        /// Convert button off-screen. In Stacked layout we collapse the card to a
        /// one-line summary bar once at least one file has been added; clicking the bar
        /// restores the full card. The "Collapse" link inside the expanded card is the
        /// inverse - it's only visible in Stacked mode and only when files are present.
        /// Other layouts show the full card unconditionally.
        /// </summary>
        private void UpdateStackedCollapse()
        {
            // Three states: in Stacked layout with files and not expanded, only the slim bar
            // shows; in Stacked layout with files and expanded, the full card shows with the
            // Collapse link; in every other case only the full card shows.
            if (StackedSlimBar is null || StackedSourceCard is null || StackedCollapseLink is null) return;

            var fileCount = _filesByFolder.Values.Sum(f => f.Count);
            var hasFiles = fileCount > 0;
            var shouldCollapse = _layoutMode == LayoutKind.Stacked && hasFiles && !_sourceExpanded;
            StackedSlimBar.Visibility = shouldCollapse ? Visibility.Visible : Visibility.Collapsed;
            StackedSourceCard.Visibility = shouldCollapse ? Visibility.Collapsed : Visibility.Visible;
            StackedCollapseLink.Visibility = (_layoutMode == LayoutKind.Stacked && hasFiles && _sourceExpanded)
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (shouldCollapse)
            {
                // The slim bar text is refreshed only while the bar is visible, from the same
                // total as the file tree.
                StackedSlimText.Text = Strings.Plural("main.filesSelected", fileCount, fileCount);
            }
        }

        private void StackedSlimBar_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the slim bar expands the card, which also reveals the Collapse link while
            // files remain loaded.
            _sourceExpanded = true;
            UpdateStackedCollapse();
        }

        private void StackedCollapseLink_Click(object sender, MouseButtonEventArgs e)
        {
            _sourceExpanded = false;
            UpdateStackedCollapse();
        }

        private void LayoutStacked_Click(object sender, RoutedEventArgs e)
        {
            // Switching back to Stacked restores the full source card.
            _sourceExpanded = true;
            ApplyLayout(LayoutKind.Stacked);
        }

        /// <summary>
        /// Columns and Split never collapse the card, so they leave _sourceExpanded untouched.
        /// </summary>
        private void LayoutColumns_Click(object sender, RoutedEventArgs e) => ApplyLayout(LayoutKind.Columns);

        private void LayoutSplit_Click(object sender, RoutedEventArgs e) => ApplyLayout(LayoutKind.Split);

        private void ApplyTitleBarToMatchTheme() => ApplyTitleBarTheme(this);

        /// <summary>
        /// Static and internal so other windows can match the title bar to the current theme. It
        /// returns early when the window has no handle yet, ignores the DWM return codes, and
        /// swallows exceptions, so a system that rejects these attributes keeps its default title
        /// bar.
        /// </summary>
        internal static void ApplyTitleBarTheme(Window window)
        {
            try
            {
                var hwndSource = new WindowInteropHelper(window);
                var hwnd = hwndSource.Handle;
                if (hwnd == IntPtr.Zero) return;

                // The size arguments must match the width of the value passed by reference, four
                // bytes in both cases.
                var attrValueSize = sizeof(int);
                var colorSize = sizeof(uint);

                if (ThemeManager.IsDarkMode)
                {
                    var dark = 1;
                    // Value 1 turns on the dark non-client rendering before the explicit caption
                    // color is set over it.
                    DwmSetWindowAttributeInt(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, attrValueSize);

                    // Dark caption #0D1117
                    // DWM caption format is 0x00BBGGRR
                    var caption = 0x17110Du;
                    DwmSetWindowAttributeUint(hwnd, DWMWA_CAPTION_COLOR, ref caption, colorSize);
                }
                else
                {
                    // Light mode title bar
                    var light = 0;
                    // Dark rendering is turned off explicitly, because an earlier dark call on the
                    // same window would otherwise persist.
                    DwmSetWindowAttributeInt(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref light, attrValueSize);

                    // Light caption #F6F8FA
                    var caption = 0xFAF8F6u;
                    // The caption color uses the same 0x00BBGGRR order as the dark value, so its
                    // byte order is reversed from the hex color in the comment.
                    DwmSetWindowAttributeUint(hwnd, DWMWA_CAPTION_COLOR, ref caption, colorSize);
                }
            }
            catch
            {
                // Ignore failures
            }
        }

        /// <summary>
        /// Force a non-client area repaint without resizing by toggling WM_NCACTIVATE,
        /// which makes Windows redraw the title bar.
        /// </summary>
        private void ForceTitleBarRedraw()
        {
            try
            {
                var hwndSource = new WindowInteropHelper(this);
                var hwnd = hwndSource.Handle;
                if (hwnd == IntPtr.Zero) return;

                // wParam 0 draws the caption as inactive and 1 as active again, so the title bar
                // repaints with the new DWM colors without a resize.
                SendMessage(hwnd, WM_NCACTIVATE, 0, IntPtr.Zero);
                SendMessage(hwnd, WM_NCACTIVATE, 1, IntPtr.Zero);
            }
            catch
            {
                // Ignore failures
            }
        }

        // DWM attribute constants
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        /// <summary>
        /// Message number of WM_NCACTIVATE, which ForceTitleBarRedraw sends twice.
        /// </summary>
        private const int WM_NCACTIVATE = 0x0086;

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AboutDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
            // The About dialog can ask for the tour to be shown again; it starts only after the
            // modal dialog has closed.
            if (dialog.RestartOnboardingRequested)
            {
                ShowOnboardingTour();
            }
            // The banner is refreshed after the dialog closes, so any license state read
            // afterwards is shown.
            UpdateTrialBanner();
        }

        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            new FeedbackWindow { Owner = this }.ShowDialog();
        }

        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isConversionRunning)
                return;

            // Disabled while the checkout runs to block double clicks. The finally block
            // re-enables it only when no conversion started in the meantime, so it does not undo
            // SetPurchaseCtasEnabled(false).
            BuyButton.IsEnabled = false;
            try
            {
                await PurchaseFlow.StartUpgradeAsync(this, AppPurchaseSetup.RunStorePurchaseAsync);
                UpdateTrialBanner();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Strings.Format("main.checkoutFailed", ex.Message),
                    Strings.Get("main.purchaseTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                if (!_isConversionRunning)
                    BuyButton.IsEnabled = true;
            }
        }

        private async void BuyPlusButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isConversionRunning)
                return;

            try
            {
                // Called before checkout and before the recents refresh, both of which go through
                // the library host.
                App.EnsurePreviewConfigured();
                await OpenPlusCheckoutAsync(this).ConfigureAwait(true);
                UpdateTrialBanner();
                RefreshLibraryRecents();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Strings.Format("main.plusCheckoutFailed", ex.Message),
                    Strings.Get("main.purchaseTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        internal static Task OpenPlusCheckoutAsync(Window owner)
        {
            // The product depends on whether Standard is already owned, matching the add-on or
            // full Plus prices shown on the buttons.
            var product = PurchaseFlow.PlusProductForEntitlement(App.HasStandardEntitlement);
            return PurchaseFlow.StartPlusPurchaseAsync(owner, product);
        }

        private void EnterKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isConversionRunning)
            {
                return;
            }

            var dialog = new LicenseWindow
            {
                Owner = this
            };
            dialog.ShowDialog();
            // Runs after the modal license dialog closes, so a key entered there updates the
            // banner and the library card at once.
            UpdateTrialBanner();
            RefreshLibraryRecents();
        }

        /// <summary>
        /// Get the currently selected output formats
        /// </summary>
        private List<OutputFormat> GetSelectedFormats()
        {
            // Fixed order Jpg, Png, Webp, Pdf. This order sets the pass order of a run, and the
            // first entry is the format handed to the completion dialog.
            var formats = new List<OutputFormat>();
            if (FormatJpgCheck.IsChecked == true) formats.Add(OutputFormat.Jpg);
            if (FormatPngCheck.IsChecked == true) formats.Add(OutputFormat.Png);
            if (FormatWebpCheck.IsChecked == true) formats.Add(OutputFormat.Webp);
            if (FormatPdfCheck.IsChecked == true) formats.Add(OutputFormat.Pdf);
            return formats;
        }
        
        /// <summary>
        /// Sentinel string the combo box uses for the "Custom" entry so the
        /// SelectionChanged handler can reveal the hidden text box.
        /// </summary>
        private string CustomPatternLabel => Strings.Get("main.namingCustom");
        
        /// <summary>
        /// Initialize the naming pattern combo box (presets + Custom sentinel)
        /// and select the pattern persisted from the previous session.
        /// </summary>
        private void InitializeNamingPattern()
        {
            // The localized Custom label is appended last, so its index is always Presets.Length.
            var items = NamingPattern.Presets.Concat(new[] { CustomPatternLabel }).ToArray();
            NamingPatternCombo.ItemsSource = items;
            
            var saved = Settings.Default.NamingPattern;
            var idx = Array.IndexOf(NamingPattern.Presets, saved);
            // A saved preset selects its own entry. Any other non-empty saved value is treated as
            // a custom pattern: Custom is selected and the box is filled. Nothing saved selects
            // the first preset.
            if (idx >= 0)
            {
                NamingPatternCombo.SelectedIndex = idx;
            }
            else if (!string.IsNullOrEmpty(saved))
            {
                // Selecting Custom here can raise SelectionChanged, and with the box still empty
                // at that point the handler may put its default pattern in first; this line then
                // overwrites the box with the saved pattern.
                NamingPatternCombo.SelectedIndex = items.Length - 1;
                CustomPatternBox.Text = saved;
            }
            else
            {
                NamingPatternCombo.SelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// Restore previously selected output formats from settings
        /// </summary>
        private void RestoreSelectedFormats()
        {
            // Entries are split on commas with blanks removed and spaces trimmed, then matched
            // case-insensitively; for example " Jpg, png " checks JPG and PNG.
            var savedFormats = Settings.Default.SelectedFormats?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                              ?? Array.Empty<string>();
            
            FormatJpgCheck.IsChecked = savedFormats.Contains("Jpg", StringComparer.OrdinalIgnoreCase);
            FormatPngCheck.IsChecked = savedFormats.Contains("Png", StringComparer.OrdinalIgnoreCase);
            FormatWebpCheck.IsChecked = savedFormats.Contains("Webp", StringComparer.OrdinalIgnoreCase);
            FormatPdfCheck.IsChecked = savedFormats.Contains("Pdf", StringComparer.OrdinalIgnoreCase);
            
            // Ensure at least one format is checked
            if (FormatJpgCheck.IsChecked == false && FormatPngCheck.IsChecked == false && 
                FormatWebpCheck.IsChecked == false && FormatPdfCheck.IsChecked == false)
            {
                // A missing or unrecognised saved value still leaves one format checked, so a run
                // always has at least one pass.
                FormatJpgCheck.IsChecked = true;
            }
            
            // Wire up change handlers to save format selections
            FormatJpgCheck.Checked += FormatCheckBox_Changed;
            // Each box needs both events, so checking and unchecking both persist the selection.
            FormatJpgCheck.Unchecked += FormatCheckBox_Changed;
            FormatPngCheck.Checked += FormatCheckBox_Changed;
            FormatPngCheck.Unchecked += FormatCheckBox_Changed;
            FormatWebpCheck.Checked += FormatCheckBox_Changed;
            FormatWebpCheck.Unchecked += FormatCheckBox_Changed;
            FormatPdfCheck.Checked += FormatCheckBox_Changed;
            FormatPdfCheck.Unchecked += FormatCheckBox_Changed;
        }
        
        private void RestoreExtractTextOcrSetting()
        {
            ExtractTextOcr.IsChecked = Settings.Default.ExtractTextOcr;
        }

        private void ExtractTextOcr_Changed(object? sender, RoutedEventArgs e)
        {
            // Guards the event raised while XAML is still loading, before the checkbox field is
            // set.
            if (ExtractTextOcr == null) return;
            
            // Indeterminate counts as off, since only an explicit true is stored.
            Settings.Default.ExtractTextOcr = ExtractTextOcr.IsChecked == true;
            Settings.Default.Save();
        }

        private void RestoreConvertToSrgbSetting()
        {
            ConvertToSrgb.IsChecked = Settings.Default.ConvertToSrgb;
        }

        private void ConvertToSrgb_Changed(object? sender, RoutedEventArgs e)
        {
            if (ConvertToSrgb == null) return;

            Settings.Default.ConvertToSrgb = ConvertToSrgb.IsChecked == true;
            Settings.Default.Save();
        }

        /// <summary>
        /// Handler for format checkbox changes - save to settings
        /// </summary>
        private void FormatCheckBox_Changed(object? sender, RoutedEventArgs e)
        {
            // Don't allow deselecting all - re-check the box that was just cleared
            var formats = GetSelectedFormats();
            // When the last checked box is cleared it is re-checked here. That raises Checked
            // again, re-entering this handler with one format selected, and that second call does
            // the save.
            if (formats.Count == 0 && sender is ToggleButton cb)
            {
                cb.IsChecked = true;
                return;
            }

            // Stored as enum names joined by commas, for example "Jpg,Png", which
            // RestoreSelectedFormats reads back.
            Settings.Default.SelectedFormats = string.Join(",", formats.Select(f => f.ToString()));
            Settings.Default.Save();
        }
        
        /// <summary>
        /// Reveal the custom-pattern text box only when the user picks the Custom sentinel,
        /// and persist the change so we can restore on next launch.
        /// </summary>
        private void NamingPatternCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Items are plain strings, and the panel may not exist yet during XAML load.
            if (NamingPatternCombo.SelectedItem is not string selected) return;
            if (CustomPatternPanel == null) return;
            
            // Selecting Custom saves the box's pattern, never the Custom label itself.
            if (selected == CustomPatternLabel)
            {
                CustomPatternPanel.Visibility = Visibility.Visible;
                // An empty custom box is seeded with "{name}". Setting the text raises
                // TextChanged, which previews and saves as well; the lines below repeat the same
                // work for the final text.
                if (string.IsNullOrWhiteSpace(CustomPatternBox.Text))
                    CustomPatternBox.Text = "{name}";
                UpdateNamingPreview(CustomPatternBox.Text);
                // The box's content is saved, never the Custom label, so InitializeNamingPattern
                // can tell a custom pattern from a preset on the next launch.
                Settings.Default.NamingPattern = CustomPatternBox.Text;
                Settings.Default.Save();
                return;
            }
            
            CustomPatternPanel.Visibility = Visibility.Collapsed;
            UpdateNamingPreview(selected);
            
            // The preset string itself is stored, which InitializeNamingPattern finds again by
            // Array.IndexOf.
            Settings.Default.NamingPattern = selected;
            Settings.Default.Save();
        }
        
        /// <summary>
        /// Re-render the preview AND keep the saved pattern in sync when the user types.
        /// </summary>
        private void CustomPatternBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            var pattern = CustomPatternBox.Text;
            UpdateNamingPreview(pattern);
            
            // Saved on every keystroke, so the pattern is kept even if the window closes mid-edit;
            // ConvertButton_Click reads it from settings at run start.
            Settings.Default.NamingPattern = pattern;
            Settings.Default.Save();
        }
        
        /// <summary>
        /// Update the naming preview text with a sample expansion.
        /// </summary>
        private void UpdateNamingPreview(string pattern)
        {
            if (NamingPreview == null) return;
            
            // Tokens are replaced with fixed samples plus today's date, for example
            // "{name}_{counter}" becomes "IMG_4151_0001". Unknown tokens are left as they are.
            var sample = pattern
                .Replace("{name}", "IMG_4151")
                .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"))
                .Replace("{counter}", "0001");
            NamingPreview.Text = Strings.Format("main.namingExample", sample);
        }

        /// <summary>
        /// Modal dialog; nothing in the main window changes when it closes.
        /// </summary>
        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ConversionHistoryWindow
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void WatchedFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WatchedFolderSettingsDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private async Task CheckForUpdateAsync()
        {
            // The setting is read again after the check returns, so turning checks off while a
            // request is pending still keeps the banner hidden.
            if (!UpdateCheckSettings.CheckOnStartup)
            {
                return;
            }

            try
            {
                var updateService = new UpdateService();
                var result = await updateService.CheckForUpdateAsync();

                // Only a positive result changes state; no update, a disabled setting or any
                // exception leaves the banner as it was.
                if (result.IsUpdateAvailable && UpdateCheckSettings.CheckOnStartup)
                {
                    _updateDownloadUrl = result.DownloadUrl;
                    UpdateBannerText.Text = Strings.Format("main.updateAvailableVersion", result.LatestVersion);
                    UpdateBanner.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Silently fail - update check is not critical
            }
        }

        private void CheckUpdatesToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (CheckUpdatesToggle == null) return;
            
            var enabled = CheckUpdatesToggle.IsChecked == true;
            // Turning checks back on does not start a check now; the next launch runs one.
            UpdateCheckSettings.CheckOnStartup = enabled;
            
            // Hide banner if user disables update checks
            if (!enabled && UpdateBanner != null)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateBanner_Click(object sender, MouseButtonEventArgs e)
        {
            // The banner only does something after a successful update check has stored a download
            // URL.
            if (!string.IsNullOrEmpty(_updateDownloadUrl))
            {
                Process.Start(new ProcessStartInfo(_updateDownloadUrl)
                {
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// The run takes the checked files, validates license, formats and output folder, trims the
        /// list to the trial allowance, then makes one pass per format in order over the same
        /// files. Passes add their results into one combined result, and only the first pass
        /// records trial usage. The finally block always restores the form, buttons and progress
        /// chrome, and the completion dialog appears only when the run finished without
        /// cancellation.
        /// </summary>
        private async void ConvertButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards re-entry from ApplyOnboardingAnswers, which calls this handler directly.
            if (_isConversionRunning)
                return;

            // The checkbox map, not the file map, decides what is converted, so unchecked files
            // are left out.
            var selectedFiles = _fileCheckboxes
                .Where(kvp => kvp.Value.IsChecked == true)
                .Select(kvp => kvp.Key)
                .ToList();

            if (selectedFiles.Count == 0)
            {
                MessageBox.Show(Strings.Get("main.selectFilesToConvert"));
                return;
            }

            // Check if trial has expired
            if (!App.LicenseManager.CanConvert())
            {
                // Raised when the license manager refuses any conversion; the same text is used as
                // for the Expired banner.
                MessageBox.Show(Strings.Get("main.trialExpired"));
                return;
            }

            var formats = GetSelectedFormats();
            if (formats.Count == 0)
            {
                MessageBox.Show(Strings.Get("main.selectAtLeastOneFormat"));
                return;
            }

            // Replace wins over Mirror, and Alongside is used when neither is checked.
            var mode = ModeReplace.IsChecked == true ? OutputMode.InPlaceReplace :
                       ModeMirror.IsChecked == true ? OutputMode.MirrorStructure :
                       OutputMode.InPlaceAlongside;

            // Only Mirror mode writes to a separate folder; the other modes pass null and write
            // beside the sources.
            var outputDir = mode == OutputMode.MirrorStructure ? OutputFolderText.Text : null;
            // Also passed to the service in the other modes, where it may not matter.
            var keepStructure = KeepFolderStructure.IsChecked == true;
            
            // Determine conflict resolution strategy
            var conflictResolution = ConflictAutoRename.IsChecked == true ? ConflictResolution.AutoRename :
                                    ConflictSkip.IsChecked == true ? ConflictResolution.Skip :
                                    ConflictResolution.Overwrite;

            // Mirror mode with an empty output box stops before any state is changed, so no
            // cleanup is needed.
            if (mode == OutputMode.MirrorStructure && string.IsNullOrEmpty(outputDir))
            {
                MessageBox.Show(Strings.Get("main.selectOutputFolder"));
                return;
            }

            // Trial: only convert the first N files.
            var trialStatus = App.LicenseManager.GetStatus();
            // Only Trial state is trimmed. For example, 10 selected files with 4 remaining
            // converts the first 4 in checkbox order, and the other 6 are later reported as
            // skipped.
            var filesToConvert = trialStatus.State == LicenseState.Trial && selectedFiles.Count > trialStatus.TrialFilesRemaining
                ? selectedFiles.Take(trialStatus.TrialFilesRemaining).ToList()
                : selectedFiles;

            // Fresh state for this run.
            _latestChartSnapshot = null;
            // A fresh source per run; the finally block disposes it and nulls the field.
            _conversionCts = new CancellationTokenSource();
            // The checkbox asks to keep metadata, while the service takes the opposite flag.
            var stripMetadata = PreserveMetadata.IsChecked != true; // Preserve metadata = keep EXIF
            var enableOcr = ExtractTextOcr.IsChecked == true;
            var convertToSrgb = ConvertToSrgb.IsChecked == true;
            var rootPath = _rootPath ?? "";
            // Set on the service before any pass, so OnConvertedOutputReady calls made during this
            // run use the library root resolved from the output folder and source root.
            _conversionService.LibraryIndexPreferredRoot =
                App.ResolveLibraryIndexRoot(outputDir, rootPath);
            // Read from settings, which the naming handlers keep in step with the combo and the
            // custom box.
            _conversionService.NamingPattern = Settings.Default.NamingPattern;

            // Negative sizes are clamped to zero so they cannot shrink the byte total the progress
            // mapper works from.
            long totalSourceBytes = 0;
            foreach (var f in filesToConvert)
                totalSourceBytes += Math.Max(0L, f.FileSize);

            var formatChartLabels = formats.Select(f => f.GetChartLabel()).ToList();
            // Maps each pass's progress onto one run-wide scale of files times formats, which is
            // why the count text starts at its TotalJobs.
            var progressMapper = new MultiFormatProgressMapper(
                filesToConvert.Count,
                formatChartLabels,
                totalSourceBytes,
                null,
                null);

            // Set before any UI change, so purchase handlers and loaders that check the flag see
            // the run from this point on.
            _isConversionRunning = true;
            SetPurchaseCtasEnabled(false);
            ConvertButton.IsEnabled = false;
            ProgressCancelButton.IsEnabled = true;
            ProgressCancelButton.Content = Strings.Get("common.cancel");

            ProgressCharts.Reset();
            try
            {
                // Baseline for the live all-time counter. If the store cannot be read, the run
                // counts up from zero.
                _lifetimeTotalAtConversionStart = ConversionLifetimeStats.GetSuccessfulFormatJobs();
                RefreshLifetimeTotalDisplay();
            }
            catch
            {
                _lifetimeTotalAtConversionStart = 0;
            }

            // Show progress panel
            ConversionProgressBar.Value = 0;
            ConversionProgressBar.Visibility = Visibility.Visible;
            ResetMultiFormatProgressChrome();
            // Runs with several formats hide the single bar and show one segment per format
            // instead.
            if (formats.Count > 1)
            {
                ConversionProgressBar.Visibility = Visibility.Collapsed;
                EnsureFormatSegmentStrip(formats.Count);
            }
            ProgressFileText.Text = Strings.Get("main.converting");
            ProgressCountText.Text = Strings.Format("main.progressCountZero", progressMapper.TotalJobs);
            ProgressPanel.Visibility = Visibility.Visible;
            ApplyProgressChartsExpanded(true);
            EnterProgressDashboardLayout();
            // Shows format 1 of N before the first progress report arrives.
            StatusText.Text = FormatLiveStatus(formats[0].GetChartLabel(), 1, formats.Count, Strings.Get("main.converting"));

            var startTime = DateTime.Now;
            ConversionResult? combinedResult = null;
            var wasCancelled = false;

            // Taken from the status read before the run, so recording usage during a pass does not
            // change how later passes are accounted.
            var isTrial = trialStatus.State == LicenseState.Trial;

            try
            {
                // Created inside the try so an exception leaves a partial result, which is still
                // shown unless the run was cancelled.
                combinedResult = new ConversionResult();

                for (var i = 0; i < formats.Count; i++)
                {
                    var format = formats[i];
                    var formatLabel = format.GetChartLabel();
                    var isFirstPass = i == 0;
                    // Appended to the service's count text, so multi-format runs show which pass
                    // the count belongs to; single-format runs add nothing.
                    var passLabel = formats.Count > 1
                        ? Strings.Format("main.formatPassLabel", i + 1, formats.Count)
                        : "";

                    // Tells the mapper which slice of the run-wide scale the coming reports fill.
                    progressMapper.BeginPass(i);

                    // Holds the newest report of this pass so EndPass can close the pass with its
                    // final numbers.
                    ParallelConversionProgress? lastPassProgress = null;
                    // Created on the UI thread so callbacks are posted there, in the same place
                    // the loop writes to lastPassProgress.
                    var progress = new Progress<ParallelConversionProgress>(p =>
                    {
                        lastPassProgress = p;
                        UpdateInlineProgress(progressMapper.Map(p), formatLabel, i + 1, formats.Count, passLabel);
                    });

                    // Use parallel conversion for better performance. Replace writes alongside on
                    // every pass but the last, so the HEIC is removed once, after its last format.
                    var passMode = mode == OutputMode.InPlaceReplace && i < formats.Count - 1
                        ? OutputMode.InPlaceAlongside : mode;
                    // Awaited on the captured UI context, so the merging and accounting below run
                    // on the UI thread. A cancellation surfaces here as OperationCanceledException
                    // and ends all remaining passes.
                    var result = await _conversionService.ConvertParallelAsync(filesToConvert, format, passMode,
                        outputDir, rootPath, keepStructure,
                        conflictResolution, progress, _conversionCts.Token, stripMetadata, enableOcr,
                        convertToSrgb);

                    // Combine results
                    foreach (var s in result.SuccessfulFiles)
                        combinedResult.SuccessfulFiles.Add(s);
                    // Failures and skips from every pass are kept, so one file that fails in two
                    // formats appears twice.
                    foreach (var f in result.FailedFiles)
                        combinedResult.FailedFiles.Add(f);
                    foreach (var sk in result.SkippedFiles)
                        combinedResult.SkippedFiles.Add(sk);

                    // With two formats, for example, only the first pass's success count is
                    // recorded, so each source file uses one trial slot.
                    var filesToRecord = TrialPassAccounting.FilesToRecord(isTrial, isFirstPass, result.SuccessCount);
                    // The counter counts files, not output formats. Crediting every pass would
                    // use up the trial N times faster when the user converts to N formats.
                    if (filesToRecord > 0)
                    {
                        App.LicenseManager.RecordConversions(filesToRecord);
                    }

                    // An empty progress object closes a pass that never reported, so the mapper
                    // still moves to the next slice.
                    progressMapper.EndPass(lastPassProgress ?? new ParallelConversionProgress());
                }

                // Ensure bar shows completion
                ConversionProgressBar.Visibility = Visibility.Visible;
                // Forced to full and visible even in multi-format runs, because reports may stop
                // short of 100.
                ConversionProgressBar.Value = 100;
                // The final text is replaced only while it still reads as a converting message, so
                // a more specific last activity message stays visible.
                if (string.IsNullOrEmpty(ProgressFileText.Text) || ProgressFileText.Text.StartsWith(Strings.Get("main.convertingPrefix"), StringComparison.Ordinal))
                    ProgressFileText.Text = Strings.Get("main.done");
            }
            catch (OperationCanceledException)
            {
                // The flag skips the completion dialog and accounting below while the finally
                // block still restores the UI.
                wasCancelled = true;
            }
            catch (Exception ex)
            {
                // Other failures end the remaining passes; the partial combined result still goes
                // to the completion dialog.
                await ShowConversionErrorAsync(ex.Message);
            }
            finally
            {
                // Runs on success, cancellation and error: purchase buttons return, the form and
                // rows are restored, the progress chrome is reset, and Convert is re-enabled
                // whatever the file count.
                _isConversionRunning = false;
                SetPurchaseCtasEnabled(true);
                RestoreConvertFormAfterProgress();

                ProgressPanel.Visibility = Visibility.Collapsed;
                ProgressChartsHost.Visibility = Visibility.Collapsed;
                _latestChartSnapshot = null;
                ConversionProgressBar.Visibility = Visibility.Visible;
                ResetMultiFormatProgressChrome();
                ConvertButton.IsEnabled = true;
                RefreshLifetimeTotalDisplay();
                // The local token has already been passed into each pass, so disposal here happens
                // only after every pass has returned.
                _conversionCts?.Dispose();
                _conversionCts = null;
            }

            // Measured after cleanup, so the time includes the UI reset.
            var elapsed = DateTime.Now - startTime;

            // Skip the completion dialog if cancelled; show it regardless of success/failure otherwise.
            // Files left out by the trial limit are reported as skipped.
            if (combinedResult != null && !wasCancelled)
            {
                // Adds to the stored total only after a completed run. The combined success count
                // covers every format, so one file converted to two formats adds 2.
                RecordLifetimeSuccessfulFormatJobs(combinedResult.SuccessCount);

                // Difference between what was checked and what the trial allowed; these files get
                // a trial-limit reason in the skipped list.
                var skippedByTrial = selectedFiles.Count - filesToConvert.Count;
                if (skippedByTrial > 0)
                {
                    // Skip takes the files after the converted prefix, matching the Take used when
                    // the list was trimmed.
                    foreach (var f in selectedFiles.Skip(filesToConvert.Count))
                        combinedResult.SkippedFiles.Add((f, Strings.Get("main.trialLimitReached")));
                }

                // Warm the library index for every output file (primary + siblings) in the background.
                App.TryFlushLibraryIndexInBackground(
                    combinedResult.SuccessfulFiles.SelectMany(f =>
                        f.AdditionalOutputPaths.Count == 0
                            ? new[] { f.OutputPath }
                            : new[] { f.OutputPath }.Concat(f.AdditionalOutputPaths)),
                    App.ResolveLibraryIndexRoot(outputDir, rootPath));

                // Shows the reduced trial count before the modal completion dialog opens.
                UpdateTrialBanner();

                StatusText.Text = Strings.Format("main.completeSummary", combinedResult.SuccessCount, combinedResult.FailureCount);
                // Modal. The first format stands for the run; the skipped count lets the dialog
                // mention trial-limited files.
                CompletionDialog.Show(this, combinedResult, elapsed, outputDir, formats[0], mode, skippedByTrial);
                
                // Update trial banner after conversion
                UpdateTrialBanner();

                // Refreshes the recent-library card, which the output folder used by this run may
                // now be part of.
                RefreshLibraryRecents();
            }
            else
            {
                // Cancelled runs and runs whose result never got created skip the dialog and only
                // set the status line.
                StatusText.Text = wasCancelled ? Strings.Get("main.conversionCancelled") : Strings.Get("main.ready");
                RefreshLibraryRecents();
            }
        }

        /// <summary>
        /// Runs the message box directly when already on the UI thread; otherwise it is queued on
        /// the dispatcher and the returned task completes once the box has been dismissed.
        /// </summary>
        private Task ShowConversionErrorAsync(string message)
        {
            void ShowError()
            {
                MessageBox.Show(
                    Strings.Format("main.conversionErrorBody", message),
                    Strings.Get("main.conversionErrorTitle"));
            }

            if (Dispatcher.CheckAccess())
            {
                ShowError();
                return Task.CompletedTask;
            }

            return Dispatcher.InvokeAsync(ShowError).Task;
        }

        private void UpdateInlineProgress(
            ParallelConversionProgress progress,
            string formatLabel,
            int formatIndex1Based,
            int formatCount,
            string passLabel)
        {
            // Synchronous marshal, like ReportScanProgress; it re-enters on the UI thread with the
            // same arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateInlineProgress(progress, formatLabel, formatIndex1Based, formatCount, passLabel));
                return;
            }

            ApplyConversionProgressBars(progress);
            // Without a status message the previous count text stays; with one, the pass label is
            // appended.
            ProgressCountText.Text = string.IsNullOrEmpty(progress.StatusMessage)
                ? ProgressCountText.Text
                : progress.StatusMessage + passLabel;

            // Falls back to a localized converting-to message so the file line is never blank.
            var fileText = string.IsNullOrEmpty(progress.ActivityMessage)
                ? Strings.Format("main.convertingTo", formatLabel)
                : progress.ActivityMessage;
            ProgressFileText.Text = fileText;

            StatusText.Text = FormatLiveStatus(formatLabel, formatIndex1Based, formatCount, fileText);

            // The snapshot is always stored but applied only while the charts are open;
            // ApplyProgressChartsExpanded applies the stored copy when they are opened later.
            if (progress.Charts is { } snap)
            {
                _latestChartSnapshot = snap;
                if (ProgressChartsHost.Visibility == Visibility.Visible)
                {
                    ProgressCharts.ApplySnapshot(snap);
                }
            }

            // Reflects successes as they happen, without touching the stored total.
            RefreshLifetimeTotalDuringRun(progress);
        }

        /// <summary>
        /// Status bar copy that always names the active output format with a pass
        /// counter when more than one format is queued.
        /// </summary>
        private static string FormatLiveStatus(
            string formatName,
            int formatIndex1Based,
            int formatCount,
            string activityMessage)
        {
            // A blank format name falls back to a generic output label.
            var format = string.IsNullOrWhiteSpace(formatName) ? Strings.Get("main.output") : formatName.Trim();
            var count = Math.Max(1, formatCount);
            // Out-of-range values are clamped: a count of 0 becomes 1, and index 5 with count 3
            // becomes 3, so the prefix never reads something like 5 of 3.
            var index = Math.Clamp(formatIndex1Based, 1, count);
            var prefix = count > 1
                ? Strings.Format("main.formatPassOf", format, index, count)
                : format;

            var activity = string.IsNullOrWhiteSpace(activityMessage) ? null : activityMessage.Trim();
            // When the activity is blank or just repeats the prefix, a plain converting message is
            // used so the prefix does not appear twice.
            if (string.IsNullOrEmpty(activity) || string.Equals(activity, prefix, StringComparison.OrdinalIgnoreCase))
                return Strings.Format("main.statusFormatConverting", prefix);

            return Strings.Format("main.statusFormatActivity", prefix, activity);
        }

        private void RefreshLifetimeTotalDisplay(long? overlayTotal = null)
        {
            try
            {
                // An override total replaces the stored one for display only; the labels and
                // charts are updated but nothing is written.
                var total = overlayTotal ?? ConversionLifetimeStats.GetSuccessfulFormatJobs();
                var text = FormatLifetimeTotalLabel(total);
                if (LifetimeTotalText != null)
                    LifetimeTotalText.Text = text;

                ProgressCharts?.SetLifetimeTotal(total);
            }
            catch
            {
                // Persisted totals are optional.
            }
        }

        /// <summary>
        /// Zero and negative totals share the zero-state text; positive totals get digit grouping.
        /// </summary>
        private static string FormatLifetimeTotalLabel(long total)
        {
            if (total > 0)
                return Strings.Format("main.lifetimeTotal", total.ToString("N0"));
            return Strings.Get("main.lifetimeTotalZero");
        }

        /// <summary>Live "all time" total = stored total + successful jobs finished in this batch.</summary>
        private void RefreshLifetimeTotalDuringRun(ParallelConversionProgress p)
        {
            // Stored total plus successful jobs so far: 100 stored and 7 done in this batch shows
            // 107. With no chart data in the report the batch counts as 0.
            var batchSoFar = p.Charts?.SuccessJobs ?? 0;
            RefreshLifetimeTotalDisplay(_lifetimeTotalAtConversionStart + batchSoFar);
        }

        private void RecordLifetimeSuccessfulFormatJobs(int successCount)
        {
            // Zero or negative counts write nothing and leave the display as it is.
            if (successCount <= 0)
                return;

            try
            {
                // Stored only at the end of a run, so the storage is not written on every progress
                // report.
                ConversionLifetimeStats.AddSuccessfulFormatJobs(successCount);
            }
            catch
            {
                // Non-fatal.
            }

            RefreshLifetimeTotalDisplay();
        }

        /// <summary>
        /// Empties the strip completely, so the next multi-format run builds fresh segments.
        /// </summary>
        private void ResetMultiFormatProgressChrome()
        {
            if (FormatSegmentStrip != null)
            {
                FormatSegmentStrip.Children.Clear();
                FormatSegmentStrip.Visibility = Visibility.Collapsed;
            }
        }

        private void EnsureFormatSegmentStrip(int formatCount)
        {
            // A single format never uses the strip; one bar shows instead.
            if (FormatSegmentStrip == null || formatCount <= 1)
                return;

            FormatSegmentStrip.Visibility = Visibility.Visible;
            FormatSegmentStrip.Columns = formatCount;

            // Grows or shrinks the strip to exactly one bar per format; only the first segment has
            // no left margin, which keeps the gaps between neighbours even.
            while (FormatSegmentStrip.Children.Count < formatCount)
            {
                var seg = new System.Windows.Controls.ProgressBar
                {
                    Height = 6,
                    Minimum = 0,
                    Maximum = 100,
                    Margin = new Thickness(
                        FormatSegmentStrip.Children.Count == 0 ? 0 : 3, 0, 0, 0)
                };
                // Track and fill colors are set in code, because the segments are created at run
                // time rather than in XAML.
                seg.Background = (System.Windows.Media.Brush)FindResource("DiscoveredFilesBrush");
                seg.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                FormatSegmentStrip.Children.Add(seg);
            }

            while (FormatSegmentStrip.Children.Count > formatCount)
            {
                FormatSegmentStrip.Children.RemoveAt(FormatSegmentStrip.Children.Count - 1);
            }
        }

        /// <summary>
        /// Single-format runs: one bar. Multi-format runs: one segment per format across
        /// the batch, each filling as its pass progresses.
        /// </summary>
        private void ApplyConversionProgressBars(ParallelConversionProgress p)
        {
            // A missing format count is treated as 1. One format uses the single bar; several
            // split the run's overall fraction across equal segments. For 3 formats with 5 of 12
            // jobs done, the overall fraction is about 0.417: segment 1 is full, segment 2 shows
            // 25, and segment 3 shows 0.
            var n = Math.Max(1, p.FormatCount);
            if (n <= 1)
            {
                ConversionProgressBar.Visibility = Visibility.Visible;
                ConversionProgressBar.Value = p.PercentComplete;
                if (FormatSegmentStrip != null)
                    FormatSegmentStrip.Visibility = Visibility.Collapsed;
                return;
            }

            ConversionProgressBar.Visibility = Visibility.Collapsed;
            EnsureFormatSegmentStrip(n);
            // No jobs at all counts as zero progress instead of dividing by zero.
            var globalFrac = p.TotalJobs > 0 ? (double)p.CompletedJobs / p.TotalJobs : 0;
            for (var i = 0; i < FormatSegmentStrip!.Children.Count; i++)
            {
                if (FormatSegmentStrip.Children[i] is not System.Windows.Controls.ProgressBar seg)
                    continue;

                // Each segment covers an equal share of the overall fraction, i/n to (i+1)/n.
                var segStart = (double)i / n;
                var segEnd = (double)(i + 1) / n;
                // Guard against a zero-width slice.
                double local;
                // Clamping keeps finished segments at 100 and those not yet reached at 0.
                if (segEnd <= segStart)
                    local = 0;
                else
                    local = Math.Clamp((globalFrac - segStart) / (segEnd - segStart), 0, 1);
                seg.Value = local * 100;
            }
        }

        private void ProgressExpandButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles from the charts' current visibility, not a stored flag.
            var expand = ProgressChartsHost.Visibility != Visibility.Visible;
            ApplyProgressChartsExpanded(expand);
        }

        private void ProgressCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only asks for cancellation; the run's finally block re-enables the form once the
            // current pass observes the token.
            _conversionCts?.Cancel();
            ProgressCancelButton.IsEnabled = false;
            ProgressCancelButton.Content = Strings.Get("main.cancelling");
            ProgressFileText.Text = Strings.Get("main.cancelling");
            StatusText.Text = Strings.Get("main.cancelling");
        }

        private void ApplyProgressChartsExpanded(bool expanded)
        {
            ProgressChartsHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            ProgressExpandButton.Content = expanded
                ? Strings.Get("main.chartsCollapse")
                : Strings.Get("main.chartsExpand");
            ProgressExpandButton.ToolTip = expanded
                ? Strings.Get("main.chartsHideTooltip")
                : Strings.Get("main.chartsShowTooltip");

            // The dashboard layout only changes during a run; after a run
            // RestoreConvertFormAfterProgress has already set the rows.
            if (_isConversionRunning)
            {
                if (expanded)
                    EnterProgressDashboardLayout();
                else
                    ExitProgressDashboardLayout();
            }

            // Opening the charts replays the last snapshot so they do not sit empty until the next
            // report.
            if (expanded && _latestChartSnapshot != null)
            {
                ProgressCharts.ApplySnapshot(_latestChartSnapshot);
            }
        }

        private void EnterProgressDashboardLayout()
        {
            // Saved first, so leaving the dashboard can restore the card even if the license state
            // has not changed.
            _libraryRecentsWasVisible = LibraryRecentsCard.Visibility == Visibility.Visible;
            LibraryRecentsCard.Visibility = Visibility.Collapsed;
            ConvertFormHost.Visibility = Visibility.Collapsed;

            // Collapsing the form and library rows to zero lets the progress row's star height
            // fill the window.
            ConvertFormRow.Height = new GridLength(0);
            LibraryRecentsRow.Height = new GridLength(0);
            ProgressPanelRow.Height = new GridLength(1, GridUnitType.Star);
            ProgressPanel.Margin = new Thickness(25, 8, 25, 8);
        }

        private void ExitProgressDashboardLayout()
        {
            ConvertFormHost.Visibility = Visibility.Visible;
            ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
            LibraryRecentsRow.Height = GridLength.Auto;
            ProgressPanelRow.Height = GridLength.Auto;
            ProgressPanel.Margin = new Thickness(25, 8, 25, 8);

            // Bring the library card back if it was showing or should be showing.
            if (_libraryRecentsWasVisible || App.HasPlusEntitlement ||
                (TryGetSearchTrial(out var trialStatus) && trialStatus.Enabled))
            {
                // RefreshLibraryRecents recomputes the card's visibility from entitlement, so the
                // card only shows when it is allowed.
                RefreshLibraryRecents();
            }
        }

        private void RestoreConvertFormAfterProgress()
        {
            ConvertFormHost.Visibility = Visibility.Visible;
            ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
            LibraryRecentsRow.Height = GridLength.Auto;
            ProgressPanelRow.Height = GridLength.Auto;
            ProgressPanel.Margin = new Thickness(25, 8, 25, 8);
            // Recomputes the library card after every run, replacing the visibility hidden by the
            // dashboard layout.
            RefreshLibraryRecents();
        }

        private void OpenConversionLibrary_Click(object sender, RoutedEventArgs e)
        {
            App.OpenConversionLibrary(this);
        }

        private void OpenRecentLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Each chip's Tag holds its folder path; chips with a blank tag do nothing.
            if (sender is FrameworkElement { Tag: string folder } && !string.IsNullOrWhiteSpace(folder))
            {
                App.OpenConversionLibrary(this, folder);
            }
        }

        private void LibraryRecentChip_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            // No menu attached: let the click through.
            if (!OpenElementContextMenu(element)) return;
            // Marked handled only when a menu was opened, so right-clicks on elements without a
            // menu keep their normal behavior.
            e.Handled = true;
        }

        private void LibraryRecentsCard_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject originalSource)
            {
                // Preview events tunnel from the card down to its chips, so the card handler runs
                // first; for a chip, recognised by its string Tag, it returns unhandled so the
                // chip's own handler can open the chip menu.
                var button = FindAncestor<Button>(originalSource);
                if (button?.Tag is string)
                {
                    return;
                }
            }

            if (sender is not FrameworkElement element)
                return;

            if (!OpenElementContextMenu(element)) return;
            e.Handled = true;
        }

        private static bool OpenElementContextMenu(FrameworkElement element)
        {
            // Open the element's own menu with the element's data context.
            if (element.ContextMenu == null)
                return false;

            element.ContextMenu.PlacementTarget = element;
            // The menu gets the element's data context so its items can bind to the row or card
            // that was clicked.
            element.ContextMenu.DataContext = element.DataContext;
            element.ContextMenu.IsOpen = true;
            return true;
        }

        private void RemoveRecentLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
                return;

            string? folder = null;

            // Prefer the element the context menu was opened from.
            if (menuItem.Parent is ContextMenu ctx &&
                ctx.PlacementTarget is FrameworkElement placement)
            {
                // The folder is read from the element the menu was opened on, first from its Tag
                // and then from its row model; the menu item's own data context is the fallback.
                folder = placement.Tag as string ??
                         (placement.DataContext as RecentLibraryRow)?.FolderPath;
            }

            folder ??= (menuItem.DataContext as RecentLibraryRow)?.FolderPath;
            if (string.IsNullOrWhiteSpace(folder))
                return;

            App.EnsurePreviewConfigured();

            // Removes only the entry from the recent list, then rebuilds the card.
            ConversionLibraryHost.RemoveRecentLibrary(folder);
            RefreshLibraryRecents();
        }

        private void ClearRecentLibraries_Click(object sender, RoutedEventArgs e)
        {
            App.EnsurePreviewConfigured();

            // Clears every recent entry, after which the card shows its empty message.
            ConversionLibraryHost.ClearRecentLibrary();

            RefreshLibraryRecents();
        }

        private static bool TryGetSearchTrial(out SearchTrialStatus status)
        {
            // Reset first so the out value is defined on every path, including the exception path.
            status = default;

            try
            {
                App.EnsurePreviewConfigured();
                // An unconfigured library host counts as having no search trial, so callers hide
                // the library UI.
                if (!PreviewBootstrap.IsConfigured) return false;
                status = ConversionLibraryHost.GetSearchTrialStatus();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Small meter showing the remaining library searches for users without Plus.
        /// </summary>
        private void UpdateSearchTrialMeter(bool plusLicensed, SearchTrialStatus trial)
        {
            if (LibrarySearchTrialMeter is null) return;

            // Shown only to users without Plus while the search trial is on; in every other case
            // it is hidden.
            if (!plusLicensed && trial.Enabled)
            {
                LibrarySearchTrialMeter.Text = PmdConverter.Preview.Localization.LibraryStrings.Format(
                    PmdConverter.Preview.Localization.LibraryStrings.SearchTrial_Remaining,
                    trial.Remaining,
                    trial.Limit);
                LibrarySearchTrialMeter.Visibility = Visibility.Visible;
                return;
            }

            LibrarySearchTrialMeter.Visibility = Visibility.Collapsed;
        }

        private void ApplyLibraryChrome()
        {
            var plusLicensed = App.HasPlusEntitlement;
            var hasTrial = TryGetSearchTrial(out var trial);
            // The library entry is offered with Plus or while the search trial is on; a failed
            // trial lookup counts as off.
            var showLibrary = plusLicensed || (hasTrial && trial.Enabled);

            if (LibraryFooterButton is not null)
            {
                LibraryFooterButton.Visibility = showLibrary ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateSearchTrialMeter(plusLicensed, hasTrial ? trial : default);
        }

        /// <summary>
        /// Builds the home-page Library card with the most recently opened library folders,
        /// as many as fit on one line at the current window width.
        /// </summary>
        internal void RefreshLibraryRecents()
        {
            // The card and the footer button follow the same rule as ApplyLibraryChrome. When the
            // card is hidden, the meter is still updated and no recent entries are loaded.
            var plusLicensed = App.HasPlusEntitlement;
            var hasTrial = TryGetSearchTrial(out var trial);
            var showCard = plusLicensed || (hasTrial && trial.Enabled);

            LibraryRecentsCard.Visibility = showCard ? Visibility.Visible : Visibility.Collapsed;
            if (LibraryFooterButton is not null)
            {
                LibraryFooterButton.Visibility = showCard ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateSearchTrialMeter(plusLicensed, hasTrial ? trial : default);
            if (!showCard)
            {
                return;
            }

            App.EnsurePreviewConfigured();
            // At most 32 recent entries are turned into rows. A blank display name falls back to
            // the folder's last path segment, and the built-in output name is localized.
            _libraryRecentRows = ConversionLibraryHost.GetRecentLibraries(32)
                .Select(entry => new RecentLibraryRow
                {
                    DisplayName = LocalizeLibraryDisplayName(
                        string.IsNullOrWhiteSpace(entry.DisplayName)
                            ? Path.GetFileName(entry.FolderPath.TrimEnd('\\', '/'))
                            : entry.DisplayName),
                    FolderPath = entry.FolderPath,
                    MetaLine = BuildRecentMeta(entry.FileCount, entry.LastOpenedUtc)
                })
                .ToList();

            // Force an immediate layout pass: a resize alone won't re-apply when the
            // geometry came out the same.
            _libraryRecentColumns = -1;
            // With both caches reset, the layout pass below always rebuilds the chip grid.
            _libraryRecentVisible = -1;

            var isEmpty = _libraryRecentRows.Count == 0;
            LibraryRecentsEmpty.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            LibraryRecentsList.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;

            // When the list is empty, the items source is removed and only the empty message
            // shows.
            LibraryRecentsList.ItemsSource = isEmpty ? null : _libraryRecentRows;
            if (!isEmpty)
            {
                ApplyLibraryRecentsLayout();
            }
        }

        /// <summary>Re-lay the chips whenever the available width changes.</summary>
        private void LibraryRecentsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height changes alone are ignored, since only the width decides how many chips fit.
            if (e.WidthChanged)
            {
                ApplyLibraryRecentsLayout();
            }
        }

        /// <summary>
        /// Rebuild the chip grid for the current window width: a single row holding as
        /// many folders as fit.
        /// </summary>
        private void ApplyLibraryRecentsLayout()
        {
            // Nothing happens before the list has a measured width; the SizeChanged handler lays
            // it out once a width exists.
            if (_libraryRecentRows.Count == 0 || LibraryRecentsList.ActualWidth < 1)
            {
                return;
            }

            const double chipWidth = 208; // chip plus horizontal margin
            const double chipGap = 8;
            const double singleRowHeight = 52;
            const int maxRows = 1;

            // Adding one gap to the width lets the last chip go without a trailing gap: a 640-wide
            // list fits (640 + 8) / 208 = 3.1, so 3 columns, and anything narrower than a chip
            // still gets 1.
            var fitColumns = Math.Max(1, (int)Math.Floor((LibraryRecentsList.ActualWidth + chipGap) / chipWidth));
            // Fewer rows than fit shrink the grid: with 2 rows and room for 3, both rows show in 2
            // columns.
            var visibleCount = Math.Min(_libraryRecentRows.Count, fitColumns);
            var columns = Math.Max(1, visibleCount);

            // Skip the remaining layout churn when the geometry stayed the same.
            if (columns == _libraryRecentColumns && visibleCount == _libraryRecentVisible)
            {
                return;
            }
            // The cache is updated before the rebuild, so repeated size events with the same
            // geometry stop at the check above.
            _libraryRecentColumns = columns;
            _libraryRecentVisible = visibleCount;

            // Reserve the row height before mounting the items.
            LibraryRecentsList.Height = maxRows * singleRowHeight;

            // The items source is trimmed to the visible count, so rows that do not fit are not
            // shown.
            LibraryRecentsList.ItemsSource = _libraryRecentRows.Take(visibleCount).ToList();

            // A fresh one-row UniformGrid template with the computed column count gives every chip
            // an equal share of the width.
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.RowsProperty, maxRows);
            panel.SetValue(UniformGrid.ColumnsProperty, columns);
            LibraryRecentsList.ItemsPanel = new ItemsPanelTemplate(panel);
        }

        /// <summary>The nearest element of type T at or above <paramref name="d"/> in the visual tree.</summary>
        private static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            // The starting element itself can match, and the walk stops at the visual root with
            // null.
            for (var current = d; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T match)
                    return match;
            }
            return null;
        }

        /// <summary>Row model for the recent-folders card.</summary>
        private sealed class RecentLibraryRow
        {
            /// <summary>
            /// DisplayName is shown on the chip, FolderPath identifies the library for opening and
            /// removal, and MetaLine holds the file count and last-opened time.
            /// </summary>
            public required string DisplayName { get; init; }
            public required string FolderPath { get; init; }
            public required string MetaLine { get; init; }
        }

        /// <summary>
        /// The built-in "Output" label is swapped for a localized label at render time;
        /// any other name is rendered verbatim.
        /// </summary>
        private static string LocalizeLibraryDisplayName(string name)
        {
            // Only an exact match of the built-in name, ignoring case, is swapped for the
            // localized label; other names are shown unchanged.
            return name.Equals("Output", StringComparison.OrdinalIgnoreCase)
                ? Strings.Get("library.outputName")
                : name;
        }

        private static string BuildRecentMeta(int? fileCount, DateTimeOffset lastOpenedUtc)
        {
            // The stored UTC time is shown in local time with the short general date and time
            // format of the current culture.
            var when = lastOpenedUtc.ToLocalTime().ToString("g");
            // A null or zero count shows only the time; positive counts are prefixed with a
            // digit-grouped, pluralised file count.
            if (fileCount is > 0)
            {
                var count = fileCount.Value;
                var filesText = Strings.Plural("files.selected", count, count.ToString("N0"));
                return Strings.Format("main.recentMeta", filesText, when);
            }

            return when;
        }

        /// <summary>
        /// Spotlight tour through the converter flow.
        /// </summary>
        public void ShowOnboardingTour()
        {
            // Any running tour is disposed before the new one is built, so overlays never stack.
            _uiTour?.Dispose();
            var chrome = new ConverterUiTour.ChromeText(
                Strings.Get("tour.stepFormat"),
                Strings.Get("common.skip"),
                Strings.Get("common.back"),
                Strings.Get("common.next"),
                Strings.Get("common.done"),
                Strings.Get("tour.graphicKeepBoth"),
                Strings.Get("tour.graphicReplace"),
                Strings.Get("tour.graphicKeepFolders"));

            // Steps highlight the named elements, in order: welcome, sources, file list, formats,
            // destination modes and Convert. The final callback persists that onboarding is done.
            _uiTour = new ConverterUiTour(
                this,
                chrome,
                new[]
                {
                    new ConverterUiTour.Step(
                        Strings.Get("tour.welcomeTitle"),
                        Strings.Get("tour.welcomeBody")),
                    new ConverterUiTour.Step(
                        Strings.Get("tour.dropTitle"),
                        Strings.Get("tour.dropBody"),
                        BrowseSourceButtons, DropZone),
                    new ConverterUiTour.Step(
                        Strings.Get("tour.filesTitle"),
                        Strings.Get("tour.filesBody"),
                        SecFiles)
                    {
                        PlaceAbove = true,
                    },
                    new ConverterUiTour.Step(
                        Strings.Get("tour.formatsTitle"),
                        Strings.Get("tour.formatsBody"),
                        FormatPanel),
                    new ConverterUiTour.Step(
                        Strings.Get("tour.destinationTitle"),
                        Strings.Get("tour.destinationBody"),
                        ModeAlongside, ModeReplace, ModeMirror)
                    {
                        ShowDestinationGraphic = true,
                        PlaceAbove = true,
                    },
                    new ConverterUiTour.Step(
                        Strings.Get("tour.convertTitle"),
                        Strings.Get("tour.convertBody"),
                        ConvertButton)
                    {
                        PlaceAbove = true,
                    },
                },
                () =>
                {
                    Settings.Default.OnboardingCompleted = true;
                    Settings.Default.Save();
                });

            // Starts on top of the current layout. The steps point at section elements, so the
            // tour follows whichever slot they are mounted in.
            _uiTour.Start();
        }

        internal async void ApplyOnboardingAnswers(OnboardingAnswers answers)
        {
            IncludeSubfolders.IsChecked = answers.IncludeSubfolders;
            FormatJpgCheck.IsChecked = answers.Formats.Contains(OutputFormat.Jpg);
            FormatPngCheck.IsChecked = answers.Formats.Contains(OutputFormat.Png);
            FormatWebpCheck.IsChecked = answers.Formats.Contains(OutputFormat.Webp);
            FormatPdfCheck.IsChecked = answers.Formats.Contains(OutputFormat.Pdf);
            // If the answers picked no format, JPG is checked, so a run always has a pass. Each
            // assignment also goes through FormatCheckBox_Changed, which saves the selection.
            if (GetSelectedFormats().Count == 0)
            {
                FormatJpgCheck.IsChecked = true;
            }

            // Any output mode outside the three known values throws instead of leaving the
            // previous mode checked.
            switch (answers.OutputMode)
            {
                case OutputMode.InPlaceAlongside:
                    ModeAlongside.IsChecked = true;
                    break;
                case OutputMode.InPlaceReplace:
                    ModeReplace.IsChecked = true;
                    break;
                case OutputMode.MirrorStructure:
                    ModeMirror.IsChecked = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(answers.OutputMode), answers.OutputMode, null);
            }

            // A blank output directory keeps the current one; a given one is shown and saved as
            // the last output folder.
            if (!string.IsNullOrWhiteSpace(answers.OutputDirectory))
            {
                OutputFolderText.Text = answers.OutputDirectory;
                Settings.Default.LastOutputDirectory = answers.OutputDirectory;
                Settings.Default.Save();
            }

            // Folders come before files, so _rootPath ends at the last loose file's directory when
            // both are given.
            var paths = answers.Folders.Concat(answers.Files).ToArray();
            if (paths.Length > 0)
            {
                // Awaited, so the check below sees the files a folder scan found.
                await LoadFiles(paths);
            }

            // Without a request to start, the answers only prefill the window.
            if (!answers.StartConversion)
            {
                return;
            }

            // Stops silently when the loaded paths gave no checked file, so no select-files
            // message box appears.
            if (!_fileCheckboxes.Any(kvp => kvp.Value.IsChecked == true))
            {
                return;
            }

            // Goes through the normal Convert handler, so the same license, format and
            // output-folder checks apply as for a click.
            ConvertButton_Click(this, new RoutedEventArgs());
        }
    }
}
