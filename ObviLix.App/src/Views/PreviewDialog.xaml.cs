/*
 * Previews image files in a window and steps through a list of paths by index, optionally tied to
 * row objects whose IsSelected flag the checkbox edits. Each move calls LoadCurrentFile, which
 * resets the panels, checks the file, fetches a preview and basic metadata in parallel and then
 * fills the content panel. Full EXIF is fetched lazily, at most once per shown file, while the
 * expander is open, and the expander's open state is kept in application settings. Both async
 * loads record the index they started with and drop their results if _currentIndex has changed by
 * the time they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ObviLix.Core.Localization;
using ObviLix.Core.Preview;

namespace ObviLix.App.Views
{
    /// <summary>
    /// Preview dialog for viewing image files.
    /// </summary>
    public partial class PreviewDialog : Window
    {
        /// <summary>
        /// When built from rows, this list follows the rows' order, so one index addresses both
        /// lists.
        /// </summary>
        private readonly List<string> _filePaths;
        /// <summary>
        /// Null when the dialog was built from plain paths; the selection checkbox is then hidden
        /// and ignored.
        /// </summary>
        private readonly List<FileRowViewModel>? _fileRows;
        private readonly PreviewService _previewService = new PreviewService();
        /// <summary>
        /// Clamped in the constructor; Prev and Next only move it within 0 to Count-1.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Keeps GetFullExifAsync to a single call per shown file; LoadCurrentFile clears it for
        /// each new file.
        /// </summary>
        private bool _exifLoaded;
        /// <summary>
        /// True while SyncCheckBox sets the box from code, so SelectFileCheckBox_Changed does not
        /// write that value back to the row.
        /// </summary>
        private bool _updatingCheckBox;

        /// <summary>
        /// Creates a preview dialog for a single file.
        /// </summary>
        public PreviewDialog(string filePath)
            : this(new List<string> { filePath }, 0)
        {
        }

        /// <summary>
        /// Creates a preview dialog for multiple files with navigation.
        /// </summary>
        public PreviewDialog(List<string> filePaths, int startIndex)
            : this(filePaths, startIndex, null)
        {
        }

        /// <summary>
        /// Creates a preview dialog from file rows with selection support.
        /// </summary>
        public PreviewDialog(List<FileRowViewModel> fileRows, int startIndex)
            : this(fileRows.Select(r => r.File.FullPath).ToList(), startIndex, fileRows)
        {
        }

        private PreviewDialog(List<string> filePaths, int startIndex, List<FileRowViewModel>? fileRows)
        {
            InitializeComponent();
            _filePaths = filePaths;
            _fileRows = fileRows;
            // For example, a start index of 7 with 3 files becomes 2, and -1 becomes 0.
            _currentIndex = Math.Clamp(startIndex, 0, Math.Max(0, filePaths.Count - 1));

            // Initialize Expander state before subscribing so the saved state does not trigger the handlers.
            ExifExpander.IsExpanded = Properties.Settings.Default.ExifExpandedInPreview;
            ExifExpander.Expanded += ExifExpander_Expanded;
            ExifExpander.Collapsed += ExifExpander_Collapsed;

            // The first file loads once the window has loaded; the navigation bar is set up
            // straight away.
            Loaded += (_, _) => LoadCurrentFile();
            UpdateNavigationBar();
        }

        private void UpdateNavigationBar()
        {
            // A single plain path hides the bar, but a single row still shows it so its selection
            // checkbox can be reached.
            if (_filePaths.Count <= 1 && _fileRows == null)
            {
                NavigationBar.Visibility = Visibility.Collapsed;
                return;
            }

            NavigationBar.Visibility = Visibility.Visible;
            // The position is shown one-based, so index 0 of 5 files reads as 1 of 5.
            NavigationText.Text = Strings.Format("preview.navPosition", _currentIndex + 1, _filePaths.Count);
            PrevButton.IsEnabled = _currentIndex > 0;
            NextButton.IsEnabled = _currentIndex < _filePaths.Count - 1;

            SelectFileCheckBox.Visibility = _fileRows != null ? Visibility.Visible : Visibility.Collapsed;
            SyncCheckBox();
        }

        private void SyncCheckBox()
        {
            if (_fileRows == null) return;
            _updatingCheckBox = true;
            SelectFileCheckBox.IsChecked = _fileRows[_currentIndex].IsSelected;
            _updatingCheckBox = false;
        }

        private void SelectFileCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingCheckBox || _fileRows == null) return;
            // An unchecked or indeterminate box both count as not selected.
            _fileRows[_currentIndex].IsSelected = SelectFileCheckBox.IsChecked == true;
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                LoadCurrentFile();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _filePaths.Count - 1)
            {
                _currentIndex++;
                LoadCurrentFile();
            }
        }

        private async void LoadCurrentFile()
        {
            // Kept so the code after each await can tell whether the user has moved to another
            // file.
            var index = _currentIndex;
            var filePath = _filePaths[index];
            Title = Strings.Format("preview.titleWithFile", Path.GetFileName(filePath));
            TitleBarText.Text = Strings.Format("preview.titleBarWithFile", Path.GetFileName(filePath));
            UpdateNavigationBar();

            // Reset state for new file
            _exifLoaded = false;
            // Cleared so the next expander open or content fill fetches EXIF for this file, not
            // the previous one.
            ExifList.ItemsSource = null;

            // Show loading state
            LoadingPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            PreviewImage.Source = null;

            try
            {
                // Validate file exists
                if (!File.Exists(filePath))
                {
                    ShowError(Strings.Get("preview.fileNotFound"));
                    return;
                }

                // Validate file type
                if (!MetadataReader.IsSupportedFile(filePath))
                {
                    ShowError(Strings.Get("preview.unsupportedFormat"));
                    return;
                }

                // Start preview and metadata loading in parallel.
                var previewTask = _previewService.GeneratePreviewAsync(filePath, maxDimension: 800);
                var metadataTask = _previewService.GetBasicMetadataAsync(filePath);

                await Task.WhenAll(previewTask, metadataTask);
                // The user moved on meanwhile: that file's own load fills the dialog, not this one.
                if (index != _currentIndex) return;

                // Both tasks have already finished here; these awaits only unwrap their results or
                // rethrow their exceptions.
                var previewBytes = await previewTask;
                var metadata = await metadataTask;

                if (previewBytes == null || previewBytes.Length == 0)
                {
                    ShowError(Strings.Get("preview.couldNotGenerate"));
                    return;
                }

                // Create BitmapImage on UI thread
                var bitmap = CreateBitmapFromBytes(previewBytes);

                await Dispatcher.InvokeAsync(() =>
                {
                    PreviewImage.Source = bitmap;
                    FileNameText.Text = metadata.FileName;
                    FileSizeText.Text = FormatFileSize(metadata.FileSize);
                    // A missing or zero dimension shows a dash rather than a size such as 0 × 0.
                    DimensionsText.Text = metadata.Width > 0 && metadata.Height > 0
                        ? $"{metadata.Width} × {metadata.Height}"
                        : "—";
                    DateTakenText.Text = metadata.DateTaken ?? "—";
                    CameraText.Text = metadata.Camera ?? "—";

                    LoadingPanel.Visibility = Visibility.Collapsed;
                    ContentPanel.Visibility = Visibility.Visible;

                    // Load EXIF data immediately if the Expander is already expanded
                    if (ExifExpander.IsExpanded)
                    {
                        // Expanded does not fire again for an expander that is already open, so
                        // EXIF is fetched here in that case.
                        LoadExifData();
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from the service or bitmap decoding ends in the error panel rather
                // than the caller, unless the user has moved on to another file.
                if (index == _currentIndex)
                    ShowError(Strings.Format("preview.loadError", ex.Message));
            }
        }

        private void ExifExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Saved right away so later previews open with the same expander state.
            Properties.Settings.Default.ExifExpandedInPreview = true;
            Properties.Settings.Default.Save();
            // Returns early if EXIF for the current file is already loaded or being loaded.
            LoadExifData();
        }

        private void ExifExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ExifExpandedInPreview = false;
            Properties.Settings.Default.Save();
        }

        private async void LoadExifData()
        {
            // The flag is set before the await, so expanding again during the fetch does not start
            // a second request.
            if (_exifLoaded) return;
            _exifLoaded = true;
            var index = _currentIndex;

            try
            {
                var filePath = _filePaths[index];
                // If the user navigates during this await, the result belongs to the earlier file
                // and is dropped.
                var exif = await _previewService.GetFullExifAsync(filePath);
                if (index != _currentIndex) return;

                // A null result shows an empty list; the anonymous objects expose Key and Value
                // properties for the list to display.
                ExifList.ItemsSource = exif?.Select(kvp => new { kvp.Key, kvp.Value }).ToList()
                                      ?? [];
            }
            catch
            {
                if (index == _currentIndex)
                    ExifList.ItemsSource = new[] { new { Key = Strings.Get("common.error"), Value = Strings.Get("preview.exifLoadFailed") } };
            }
        }

        /// <summary>
        /// With OnLoad caching the whole stream is read during EndInit, so the MemoryStream can be
        /// disposed when the method returns; Freeze makes the bitmap read-only and usable from any
        /// thread.
        /// </summary>
        private static BitmapImage CreateBitmapFromBytes(byte[] bytes)
        {
            var bitmap = new BitmapImage();
            using var stream = new MemoryStream(bytes);
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// The error panel replaces both the loading and the content panels.
        /// </summary>
        private void ShowError(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorMessageText.Text = message;
        }

        private static string FormatFileSize(long bytes)
        {
            // The threshold is 1 MiB: 1,572,864 bytes passes 1.5 to the MB format, while 512,000
            // bytes passes 500 to the KB format.
            if (bytes >= 1_048_576)
                return Strings.Format("common.sizeMb", bytes / (1024.0 * 1024.0));
            return Strings.Format("common.sizeKb", bytes / 1024.0);
        }

        private void CopyImage_Click(object sender, RoutedEventArgs e)
        {
            // While loading or after an error there is no image, so there is nothing to copy.
            if (PreviewImage.Source is not BitmapSource source)
                return;

            try
            {
                // Any exception from the clipboard call is reported in a warning box instead of
                // leaving the handler.
                Clipboard.SetImage(source);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Strings.Format("preview.copyFailed", ex.Message), Strings.Get("preview.copyFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear image from memory
            PreviewImage.Source = null;
            // Clear service cache
            _previewService.ClearCache();
            // The image reference and the service cache are dropped before the window closes.
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click switches between maximized and normal; a single press starts dragging
            // the window.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
            }
            else
            {
                DragMove();
            }
        }
    }
}
