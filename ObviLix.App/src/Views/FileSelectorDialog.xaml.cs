/*
 * Builds a folder-browsing window in which the user picks a folder from a lazily loaded tree of
 * quick-access folders and ready drives, sees that folder's files non-recursively as checkable
 * rows, and confirms a selection. Picking a tree node hands its path to the scanner, and each
 * resulting file is wrapped in a row view model whose selection changes drive the selected-count
 * text and the three-state header checkbox. Tree nodes load their subfolders only on first
 * expansion, through a single placeholder child carrying the localized loading text. An optional
 * initial path is opened by walking the tree one folder level at a time. On confirm, the checked
 * files are copied into SelectedFiles in list order.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObviLix.Core.Localization;
using ObviLix.Core.Conversion;

namespace ObviLix.App.Views;

/// <summary>
/// ListView item ViewModel - Triggers PropertyChanged directly when IsSelected changes
/// </summary>
public sealed class FileRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsSelected; rows start unchecked.
    /// </summary>
    private bool _isSelected;

    /// <summary>
    /// The wrapped scan result, handed back unchanged when the user confirms.
    /// </summary>
    public HeicFileInfo File { get; }

    public string FileName => File.FileName;
    /// <summary>
    /// Raw byte count and timestamp are exposed so column sorting compares numbers and dates
    /// instead of the formatted display strings.
    /// </summary>
    public long FileSize => File.FileSize;
    public DateTime LastWriteTime => File.LastWriteTime;
    public string DisplaySize { get; }
    public string DisplayDate { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises PropertyChanged on every assignment, even when the value is unchanged, so
            // setting all rows through the header checkbox notifies once per row.
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public FileRowViewModel(HeicFileInfo file)
    {
        File = file;
        DisplaySize = FormatFileSize(file.FileSize);
        // A timestamp equal to DateTime.MinValue is treated as unknown and shown as blank;
        // otherwise the "g" pattern gives the current culture's short date and short time.
        DisplayDate = file.LastWriteTime > DateTime.MinValue ? file.LastWriteTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "";
    }

    private static string FormatFileSize(long bytes)
    {
        // Sizes of 1,048,576 bytes (1024 × 1024) or more are shown in MB and smaller ones in KB,
        // so 1,572,864 bytes gives 1.5 and 512,000 bytes gives 500; zero bytes still falls to the
        // KB branch.
        return bytes >= 1048576
            ? Strings.Format("common.sizeMb", bytes / 1048576.0)
            : Strings.Format("common.sizeKb", bytes / 1024.0);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// File Selector Dialog
/// Left side: Directory tree | Right side: File list, sortable, Preview button
/// </summary>
public sealed partial class FileSelectorDialog : Window
{
    /// <summary>
    /// Shared scanner reused for every folder selection.
    /// </summary>
    private readonly DirectoryScanner _scanner = new();
    /// <summary>
    /// Bound once as the list's ItemsSource in the constructor, so it is cleared and refilled in
    /// place instead of being replaced.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FileRowViewModel> _fileRows = new();
    /// <summary>
    /// Starts empty so the first header click on any column always sorts ascending.
    /// </summary>
    private string _lastSortColumn = "";
    private System.ComponentModel.ListSortDirection _lastSortDirection = System.ComponentModel.ListSortDirection.Ascending;
    /// <summary>
    /// Re-entrancy flag: while UpdateSelectedCount is setting the header checkbox, nested calls
    /// refresh only the count text.
    /// </summary>
    private bool _updatingHeaderCheckBox;

    /// <summary>Files selected by the user</summary>
    public List<HeicFileInfo> SelectedFiles { get; } = new();

    /// <summary>Optional path to open/select on first display (e.g. last used folder)</summary>
    public string? InitialPath { get; set; }

    public FileSelectorDialog()
    {
        // The tree must be filled after InitializeComponent, because LoadDrives uses
        // FolderTreeView and FindResource.
        InitializeComponent();
        LoadDrives();
        Loaded += FileSelectorDialog_Loaded;
        FileListView.ItemsSource = _fileRows;
    }

    private void FileSelectorDialog_Loaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(InitialPath)) return;
        try
        {
            var fullPath = System.IO.Path.GetFullPath(InitialPath);
            if (!System.IO.Directory.Exists(fullPath)) return;
            // The expansion is queued at Loaded priority instead of run inside the Loaded handler;
            // a path that is invalid or missing is dropped silently.
            Dispatcher.BeginInvoke(new System.Action(() => ExpandAndSelectPath(fullPath)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch { /* ignore invalid path */ }
    }

    /// <summary>Expand each path node level by level (lazy loading of subfolders) until specified path</summary>
    private void ExpandAndSelectPath(string fullPath)
    {
        try
        {
            // Normalizes to an absolute path without trailing separators so it can be compared
            // with node tags; "C:\Photos\" becomes "C:\Photos".
            fullPath = System.IO.Path.GetFullPath(fullPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            if (!System.IO.Directory.Exists(fullPath)) return;

            var root = System.IO.Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root)) return;

            System.Windows.Controls.TreeViewItem? parent = null;
            // The quick-access node comes first and has no Tag, so its children are checked before
            // any drive. A path under a quick-access folder therefore starts from that folder
            // rather than its drive.
            foreach (var child in FolderTreeView.Items.OfType<System.Windows.Controls.TreeViewItem>())
            {
                var tag = child.Tag as string;
                // Drive tags such as "C:\" and the root from GetPathRoot are both trimmed to "C:"
                // before comparing.
                if (tag != null && string.Equals(tag.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    parent = child;
                    break;
                }
                // Quick access child nodes
                foreach (var sub in child.Items.OfType<System.Windows.Controls.TreeViewItem>())
                {
                    var subTag = sub.Tag as string;
                    // A quick-access folder matches when the path is that folder or lies under it,
                    // and the first one found wins. The descent then continues from that folder
                    // instead of from the drive.
                    if (subTag != null && (fullPath + '\\').StartsWith(subTag.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
                    {
                        parent = sub;
                        break;
                    }
                }
                if (parent != null) break;
            }
            // No matching drive or quick-access folder means nothing is expanded or selected.
            if (parent == null) return;

            // The walk tracks the matched node's path without a trailing backslash; a drive gives
            // "C:".
            var currentPath = (parent.Tag as string)?.TrimEnd('\\') ?? "";
            if (string.Equals(currentPath, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                parent.IsSelected = true;
                return;
            }

            while (true)
            {
                // Placeholder children are replaced with real subfolders before IsExpanded is set,
                // so the Expanded handler finds no placeholder and does not load them again.
                if (parent.Items.Count == 1)
                {
                    var load = parent.Items[0] as System.Windows.Controls.TreeViewItem;
                    if (load?.Header?.ToString() == Strings.Get("common.loading"))
                    {
                        parent.Items.Clear();
                        LoadSubfolders(parent);
                    }
                }
                parent.IsExpanded = true;

                // Takes the first folder name after the current node. For "C:\Photos\Trips" with
                // currentPath "C:" the remainder is "Photos\Trips" and the segment is "Photos"; an
                // empty remainder ends the walk.
                var rest = fullPath.Substring(currentPath.Length).TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                var segment = rest.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (string.IsNullOrEmpty(segment)) break;

                // The separator keeps a drive ("C:") from giving a drive-relative "C:Users".
                var nextPath = System.IO.Path.Combine(currentPath + System.IO.Path.DirectorySeparatorChar, segment);
                // Last level: the target node is selected, which raises SelectedItemChanged and
                // scans that folder; if it is not among the children, such as a hidden or system
                // folder skipped by LoadSubfolders, the walk stops with the ancestors expanded.
                if (string.Equals(nextPath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var child in parent.Items.OfType<System.Windows.Controls.TreeViewItem>())
                    {
                        var tag = child.Tag as string;
                        if (tag != null && string.Equals(tag, fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            child.IsSelected = true;
                            return;
                        }
                    }
                    break;
                }

                System.Windows.Controls.TreeViewItem? nextItem = null;
                // Continuing the example, the child tagged "C:\Photos" becomes the new parent, and
                // on the next pass "C:\Photos\Trips" equals the target and is selected.
                foreach (var child in parent.Items.OfType<System.Windows.Controls.TreeViewItem>())
                {
                    var tag = child.Tag as string;
                    if (tag != null && string.Equals(tag, nextPath, StringComparison.OrdinalIgnoreCase))
                    {
                        nextItem = child;
                        break;
                    }
                }
                // A missing intermediate folder ends the walk at the deepest node reached.
                if (nextItem == null) break;

                parent = nextItem;
                currentPath = nextPath;
            }
        }
        catch { /* Ignoring path parse errors */ }
    }

    /// <summary>Load drive list and quick access folders</summary>
    private void LoadDrives()
    {
        // Quick access
        var quickAccess = new System.Windows.Controls.TreeViewItem
        {
            Header = CreateTreeItemHeader("⭐", Strings.Get("folder.quickAccess")),
            IsExpanded = true,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryForegroundBrush")
        };

        // Common folders
        AddQuickAccessFolder(quickAccess, "🖥️", Strings.Get("folder.desktop"), Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // Each quick-access entry is added only when its path is non-empty and exists.
        AddQuickAccessFolder(quickAccess, "📄", Strings.Get("folder.documents"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddQuickAccessFolder(quickAccess, "🖼️", Strings.Get("folder.pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        
        // Downloads folder (no special folder constant available)
        var downloadPath = GetDownloadsPath();
        AddQuickAccessFolder(quickAccess, "⬇️", Strings.Get("folder.downloads"), downloadPath);
        
        // OneDrive (path from environment variable)
        var oneDrivePath = Environment.GetEnvironmentVariable("OneDrive");
        // The OneDrive entry depends on the OneDrive environment variable naming an existing
        // folder.
        if (!string.IsNullOrEmpty(oneDrivePath) && Directory.Exists(oneDrivePath))
        {
            AddQuickAccessFolder(quickAccess, "☁️", Strings.Get("folder.onedrive"), oneDrivePath);
        }

        // The quick-access group is left out entirely when none of its folders exist.
        if (quickAccess.Items.Count > 0)
        {
            FolderTreeView.Items.Add(quickAccess);
        }

        // Drives
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped.
            if (!drive.IsReady) continue;

            // The header shows "C:" while the Tag keeps the root "C:\" for scanning and path
            // matching.
            var driveName = drive.Name.TrimEnd('\\');
            var item = new System.Windows.Controls.TreeViewItem
            {
                Header = CreateTreeItemHeader("💾", driveName),
                Tag = drive.RootDirectory.FullName,
                Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
            };

            // Load children lazily
            item.Items.Add(new System.Windows.Controls.TreeViewItem { Header = Strings.Get("common.loading") });
            // The placeholder child makes the drive expandable before its folders are read; the
            // Expanded handler swaps it for real subfolders.
            item.Expanded += FolderItem_Expanded;

            FolderTreeView.Items.Add(item);
        }
    }

    private void AddQuickAccessFolder(System.Windows.Controls.TreeViewItem parent, string icon, string name, string? path)
    {
        // Null, empty or missing paths add no entry.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;

        var item = new System.Windows.Controls.TreeViewItem
        {
            Header = CreateTreeItemHeader(icon, name),
            Tag = path,
            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
        };
        // Quick-access entries always get a placeholder, so they show an expander even if they
        // have no subfolders.
        item.Items.Add(new System.Windows.Controls.TreeViewItem { Header = Strings.Get("common.loading") });
        item.Expanded += FolderItem_Expanded;
        parent.Items.Add(item);
    }

    /// <summary>
    /// Combines the user profile folder with "Downloads"; AddQuickAccessFolder drops the entry if
    /// that folder does not exist, and an exception here yields "".
    /// </summary>
    private static string GetDownloadsPath()
    {
        try
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
        catch { return ""; }
    }

    private void FolderItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded is a routed event, so it can reach this handler again from an ancestor node;
        // the placeholder check is what keeps each folder from loading twice.
        var item = (System.Windows.Controls.TreeViewItem)sender;
        
        // Load subfolders on first expand (i.e. if "Loading..." is displayed)
        if (item.Items.Count == 1 && item.Items[0] is System.Windows.Controls.TreeViewItem loadingItem 
            && loadingItem.Header?.ToString() == Strings.Get("common.loading"))
        {
            item.Items.Clear();
            LoadSubfolders(item);
        }
    }

    /// <summary>
    /// Fills a node from its Tag path with visible subfolders sorted by name. The caller has
    /// already removed the placeholder.
    /// </summary>
    private void LoadSubfolders(System.Windows.Controls.TreeViewItem parentItem)
    {
        var path = parentItem.Tag as string;
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // Listing the whole folder may fail, for example without permission; the node is then
            // left with no children.
            foreach (var dir in Directory.GetDirectories(path).OrderBy(d => Path.GetFileName(d)).ToList())
            {
                try
                {
                    var dirInfo = new DirectoryInfo(dir);
                    // Skip hidden/system folders
                    if ((dirInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) continue;
                    if ((dirInfo.Attributes & FileAttributes.System) == FileAttributes.System) continue;

                    var item = new System.Windows.Controls.TreeViewItem
                    {
                        Header = CreateTreeItemHeader("📁", dirInfo.Name),
                        Tag = dir,
                        Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
                    };

                    // Check if has at least one subfolder
                    try
                    {
                        // The placeholder and Expanded handler are attached only when the folder
                        // has at least one subfolder, so leaf folders show no expander; if that
                        // check fails the folder is still listed, just not expandable.
                        if (Directory.GetDirectories(dir).Any())
                        {
                            item.Items.Add(new System.Windows.Controls.TreeViewItem
                            {
                                Header = Strings.Get("common.loading")
                            });
                            item.Expanded += FolderItem_Expanded;
                        }
                    }
                    catch { /* No access permission */ }

                    // A failure while reading one folder skips only that folder and keeps the
                    // rest.
                    parentItem.Items.Add(item);
                }
                catch { /* No access permission */ }
            }
        }
        catch { /* No access permission */ }
    }

    /// <summary>Create header with icon + text for TreeViewItem</summary>
    private StackPanel CreateTreeItemHeader(string icon, string text)
    {
        // Icon and label sit side by side with an 8-pixel gap after the icon.
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = icon,
            Margin = new Thickness(0, 0, 8, 0)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = text });
        return panel;
    }

    /// <summary>Scan HEIC files when folder is selected</summary>
    private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        var item = FolderTreeView.SelectedItem as System.Windows.Controls.TreeViewItem;
        var path = item?.Tag as string;
        // Nodes without a path Tag, such as the quick-access group or placeholders, do not change
        // the file list.
        if (path == null) return;

        ScanForFiles(path);
    }

    /// <summary>Scan HEIC files in specified folder, display as list</summary>
    private void ScanForFiles(string path)
    {
        // Clearing the rows and unchecking the header first leaves an empty list with an unchecked
        // header if the scan throws.
        _fileRows.Clear();
        HeaderCheckBox.IsChecked = false;
        
        try
        {
            // Only the selected folder is scanned, not its subfolders.
            var result = _scanner.ScanDirectory(path, recursive: false).ToList();

            foreach (var f in result)
            {
                var row = new FileRowViewModel(f);
                // Every row change recounts selections, which keeps the count text and header
                // state in step with individual checkbox clicks.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(FileRowViewModel.IsSelected))
                        UpdateSelectedCount();
                };
                _fileRows.Add(row);
            }

            // The total is blank for an empty folder.
            FileCountText.Text = result.Count > 0 ? Strings.Plural("files.selected", result.Count, result.Count) : "";
            UpdateSelectedCount();
        }
        catch { }
    }

    /// <summary>Preview: open single image</summary>
    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        // The Preview button sits inside a row template, so its DataContext is the row to open.
        if (btn.DataContext is not FileRowViewModel row) return;

        // Select current row and pass everything to modal list, starting from this index
        FileListView.SelectedItem = row;
        // The preview receives a copy of the rows in the order they were added, not the sorted
        // view order, with the index of this row in that copy.
        var rows = _fileRows.ToList();
        var idx = rows.IndexOf(row);
        if (idx < 0) idx = 0;

        // Shown modeless with Show; owning it to this window keeps it above the selector.
        var dialog = new PreviewDialog(rows, idx)
        {
            Owner = this
        };
        dialog.Show();
    }

    // ========== Sort ==========

    /// <summary>Sort when column header clicked</summary>
    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on anything other than a header with a column, such as the filler area, are
        // ignored.
        if (e.OriginalSource is not GridViewColumnHeader header || header.Column is null) return;

        var columnName = header.Column == NameColumn ? "Name"
            : header.Column == SizeColumn ? "Size"
            : header.Column == DateColumn ? "Date"
            : "";
        if (string.IsNullOrEmpty(columnName)) return;

        // Clicking the same column again flips the direction; a different column starts ascending.
        // Clicking Size twice gives ascending then descending, and a later click on Date returns
        // to ascending.
        if (_lastSortColumn == columnName)
            _lastSortDirection = _lastSortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
        else
        {
            _lastSortColumn = columnName;
            _lastSortDirection = System.ComponentModel.ListSortDirection.Ascending;
        }

        var sortPropertyName = columnName switch
        {
            "Name" => nameof(FileRowViewModel.FileName),
            "Size" => nameof(FileRowViewModel.FileSize),
            "Date" => nameof(FileRowViewModel.LastWriteTime),
            _ => nameof(FileRowViewModel.FileName)
        };
        // Sorting goes through the collection's default view, so _fileRows keeps its scan order.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(FileListView.ItemsSource);
        // Only one sort key is active at a time.
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription(sortPropertyName, _lastSortDirection));
    }

    // ========== Checkboxes ==========

    /// <summary>Header checkbox: Toggle all rows' IsSelected</summary>
    private void HeaderCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // An indeterminate header (null) counts as unchecked here, so it clears every row.
        var isChecked = HeaderCheckBox.IsChecked == true;
        // Each assignment raises PropertyChanged, so UpdateSelectedCount also runs once per row
        // inside this loop.
        foreach (var row in _fileRows)
            row.IsSelected = isChecked;
        UpdateSelectedCount();
    }

    /// <summary>Update "N selected" text + sync header checkbox (avoiding recursion)</summary>
    private void UpdateSelectedCount()
    {
        var count = _fileRows.Count(r => r.IsSelected);
        // Localized "N selected" text, or the localized no-selection text at zero.
        SelectedCountText.Text = count > 0 ? Strings.Plural("files.selected", count, count) : Strings.Get("files.none");

        if (_updatingHeaderCheckBox) return;
        _updatingHeaderCheckBox = true;
        try
        {
            // No rows or none checked gives unchecked, all checked gives checked, and a partial
            // selection gives the indeterminate state; three of five checked, for example, gives
            // null.
            if (_fileRows.Count == 0 || count == 0)
                HeaderCheckBox.IsChecked = false;
            else if (count == _fileRows.Count)
                HeaderCheckBox.IsChecked = true;
            else
                HeaderCheckBox.IsChecked = null;
        }
        finally
        {
            _updatingHeaderCheckBox = false;
        }
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Changing the header checkbox is what selects the rows, through its change handler.
        HeaderCheckBox.IsChecked = true;
    }

    private void SelectNoneButton_Click(object sender, RoutedEventArgs e)
    {
        HeaderCheckBox.IsChecked = false;
    }

    /// <summary>Select files: Retrieve checked files → Close dialog</summary>
    private void SelectFilesButton_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilt on every confirm attempt so an earlier attempt leaves no stale entries.
        SelectedFiles.Clear();
        foreach (var row in _fileRows)
        {
            if (row.IsSelected)
                SelectedFiles.Add(row.File);
        }

        // With nothing checked the user is warned and the dialog stays open.
        if (SelectedFiles.Count == 0)
        {
            System.Windows.MessageBox.Show(Strings.Get("files.selectAtLeastOneBody"), Strings.Get("files.noFilesTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reports acceptance to the caller before closing; Cancel reports false the same way.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicking the custom title bar toggles maximized and normal; a single press drags
        // the window, since DragMove needs the left button held down.
        if (e.ClickCount == 2)
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else
            DragMove();
    }
}
