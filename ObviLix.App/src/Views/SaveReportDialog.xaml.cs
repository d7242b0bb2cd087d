/*
 * Shows a save-location window for a PDF report and returns the chosen full path through
 * SelectedFilePath with DialogResult set to true. The folder tree is built in the constructor from
 * quick-access folders and ready drives. Each folder node keeps its path in Tag and loads its
 * subfolders only on first expansion, replacing a single localized "loading" placeholder.
 * Selecting a node with a path sets _selectedFolder and refills the list of existing PDFs; both
 * the new-folder and save actions refuse to run until that field is set. DefaultFileName and
 * InitialDirectory are read only when the window loads, so callers set them before showing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviLix.Core.Localization;

namespace ObviLix.App.Views
{
    public partial class SaveReportDialog : Window
    {
        /// <summary>
        /// Path of the most recently selected tree node that has a Tag. It is null until the first
        /// such selection. Clicking a group header does not clear it, because the selection handler
        /// returns early for nodes without a Tag.
        /// </summary>
        private string? _selectedFolder;

        /// <summary>
        /// Die ausgewählte Speicheradresse (vollständiger Pfad inkl. Dateiname)
        /// </summary>
        public string? SelectedFilePath { get; private set; }

        /// <summary>
        /// Der Standard-Dateiname
        /// </summary>
        public string DefaultFileName { get; set; } = "Report.pdf";

        /// <summary>
        /// Das initial anzuzeigende Verzeichnis (optional)
        /// </summary>
        public string? InitialDirectory { get; set; }

        /// <summary>
        /// The tree is filled here, before any caller property is assigned. InitialDirectory
        /// therefore cannot be applied yet and is handled in OnLoaded instead.
        /// </summary>
        public SaveReportDialog()
        {
            InitializeComponent();
            LoadTreeRoots();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Copies DefaultFileName into the text box. An InitialDirectory that is blank or does not
        /// exist is ignored, which leaves the tree with only its two groups expanded and nothing
        /// selected.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            FileNameTextBox.Text = DefaultFileName;

            if (!string.IsNullOrWhiteSpace(InitialDirectory) && Directory.Exists(InitialDirectory))
            {
                // Nach dem Laden ausführen, damit die TreeView-Elemente bereitstehen
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => ExpandAndSelectPath(InitialDirectory)));
            }
        }

        #region TreeView

        /// <summary>
        /// Builds exactly two top-level group nodes, quick access and drives, and gives neither a
        /// Tag. Their children carry the folder paths. ExpandAndSelectPath depends on this
        /// two-level layout.
        /// </summary>
        private void LoadTreeRoots()
        {
            // Quick Access
            var homeItem = new TreeViewItem
            {
                Header = CreateTreeItemHeader("⭐", Strings.Get("folder.quickAccess")),
                IsExpanded = true,
                FontWeight = FontWeights.SemiBold
            };

            AddQuickAccessFolder(homeItem, "🖥️", Strings.Get("folder.desktop"), Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            AddQuickAccessFolder(homeItem, "📄", Strings.Get("folder.documents"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            AddQuickAccessFolder(homeItem, "🖼️", Strings.Get("folder.pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            AddQuickAccessFolder(homeItem, "⬇️", Strings.Get("folder.downloads"), GetDownloadsPath());

            // OneDrive appears only when the environment variable is set and names an existing
            // folder.
            var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(oneDrive) && Directory.Exists(oneDrive))
            {
                AddQuickAccessFolder(homeItem, "☁️", Strings.Get("folder.onedrive"), oneDrive);
            }

            FolderTreeView.Items.Add(homeItem);

            // Drives
            var drivesItem = new TreeViewItem
            {
                Header = CreateTreeItemHeader("💽", Strings.Get("folder.drives")),
                IsExpanded = true,
                FontWeight = FontWeights.SemiBold
            };

            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are left out of the tree.
                if (!drive.IsReady) continue;

                // For example, drive "C:\" with volume label "System" becomes "C:  (System)".
                // Without a label it becomes just "C:".
                var label = string.IsNullOrEmpty(drive.VolumeLabel)
                    ? drive.Name.TrimEnd('\\')
                    : $"{drive.Name.TrimEnd('\\')}  ({drive.VolumeLabel})";

                var driveItem = new TreeViewItem
                {
                    Header = CreateTreeItemHeader("💾", label),
                    Tag = drive.RootDirectory.FullName,
                    Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
                };

                // Every drive gets the placeholder without a check, so each drive shows an
                // expander. That expander can turn out empty once the drive is read.
                driveItem.Items.Add(new TreeViewItem { Header = Strings.Get("common.loading") });
                driveItem.Expanded += FolderItem_Expanded;
                drivesItem.Items.Add(driveItem);
            }

            FolderTreeView.Items.Add(drivesItem);
        }

        /// <summary>
        /// Paths that are empty or missing are skipped silently, so the quick-access group may hold
        /// fewer entries than are requested.
        /// </summary>
        private void AddQuickAccessFolder(TreeViewItem parent, string icon, string name, string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;

            var item = new TreeViewItem
            {
                Header = CreateTreeItemHeader(icon, name),
                Tag = path,
                Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
            };
            item.Items.Add(new TreeViewItem { Header = Strings.Get("common.loading") });
            item.Expanded += FolderItem_Expanded;
            parent.Items.Add(item);
        }

        /// <summary>
        /// Builds the path as the user profile plus "Downloads". On an exception it returns an
        /// empty string, which AddQuickAccessFolder then skips.
        /// </summary>
        private static string GetDownloadsPath()
        {
            try
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Expanded is a bubbling routed event, and every folder node subscribes, so expanding a
        /// child also runs this handler with its already-loaded ancestors as sender. The
        /// placeholder test lets those ancestor calls pass through without reloading.
        /// </summary>
        private void FolderItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Real nodes have StackPanel headers, so only the plain-string placeholder can match
            // the localized "loading" text below.
            var item = (TreeViewItem)sender;
            // Nur einmal laden (wenn nur "Loading..." Platzhalter vorhanden)
            if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder &&
                placeholder.Header?.ToString() == Strings.Get("common.loading"))
            {
                item.Items.Clear();
                LoadSubfolders(item);
            }
        }

        /// <summary>
        /// Fills parentItem with one node per visible subfolder of its Tag path, sorted by folder
        /// name. Errors are absorbed at three levels: the whole listing, each folder, and the check
        /// for grandchildren. An unreadable folder therefore ends up with no children at all.
        /// </summary>
        private void LoadSubfolders(TreeViewItem parentItem)
        {
            var path = parentItem.Tag as string;
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                // OrderBy is deferred, so the directory names are sorted when the foreach below
                // enumerates them. This still happens inside the outer try.
                var directories = Directory.GetDirectories(path)
                    .OrderBy(d => Path.GetFileName(d));

                foreach (var dir in directories)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(dir);
                        // Versteckte/Systemordner überspringen
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != 0) continue;
                        if ((dirInfo.Attributes & FileAttributes.System) != 0) continue;

                        var item = new TreeViewItem
                        {
                            Header = CreateTreeItemHeader("📁", dirInfo.Name),
                            Tag = dir,
                            Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush")
                        };

                        // Platzhalter für Lazy-Loading, nur wenn Unterordner existieren
                        try
                        {
                            // This check counts hidden and system subfolders too. A folder holding
                            // only such subfolders gets an expander but expands to an empty list.
                            if (Directory.GetDirectories(dir).Any())
                            {
                                item.Items.Add(new TreeViewItem { Header = Strings.Get("common.loading") });
                                item.Expanded += FolderItem_Expanded;
                            }
                        }
                        catch { } // Zugriff verweigert

                        parentItem.Items.Add(item);
                    }
                    catch { } // Einzelnen Ordner überspringen bei Fehlern
                }
            }
            catch { } // Zugriff auf den Ordner verweigert
        }

        /// <summary>
        /// Builds the icon-plus-text header shared by all real nodes. The header type is what
        /// separates real nodes from the string placeholder.
        /// </summary>
        private StackPanel CreateTreeItemHeader(string icon, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = icon,
                Margin = new Thickness(0, 0, 8, 0)
            });
            panel.Children.Add(new TextBlock { Text = text });
            return panel;
        }

        private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Group headers have no Tag, so selecting one keeps the previous folder and its file
            // list.
            if (FolderTreeView.SelectedItem is not TreeViewItem selectedItem) return;

            var path = selectedItem.Tag as string;
            if (path == null) return;

            _selectedFolder = path;
            LoadExistingFiles(path);
        }

        #endregion

        #region Existing Files List

        /// <summary>
        /// Lists the PDFs in folderPath, newest first, as ExistingFileItem entries. The date is
        /// formatted with the current culture's short "g" pattern. The list is cleared before the
        /// try block, so a failure leaves it empty.
        /// </summary>
        private void LoadExistingFiles(string folderPath)
        {
            ExistingFilesList.Items.Clear();

            try
            {
                // Each file's last-write time is read again while sorting. Any I/O error in the
                // listing or the sort empties the list and the count text.
                var files = Directory.GetFiles(folderPath, "*.pdf")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    ExistingFilesList.Items.Add(new ExistingFileItem
                    {
                        FileName = fileInfo.Name,
                        DateModified = fileInfo.LastWriteTime.ToString("g"),
                        FullPath = fileInfo.FullName
                    });
                }

                // Nothing is shown when there are no PDFs.
                FileCountText.Text = files.Count > 0
                    ? Strings.Plural("files.selected", files.Count, files.Count)
                    : "";
            }
            catch
            {
                // Ordner nicht lesbar
                FileCountText.Text = "";
            }
        }

        /// <summary>
        /// Picking an existing file copies its name into the text box. Saving afterwards therefore
        /// triggers the replace confirmation in SaveButton_Click.
        /// </summary>
        private void ExistingFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ExistingFilesList.SelectedItem is ExistingFileItem item)
            {
                FileNameTextBox.Text = item.FileName;
            }
        }

        /// <summary>
        /// Wählt den angegebenen Ordner im TreeView und expandiert den Pfad, damit
        /// der Dialog direkt bei einem bekannten Speicherort startet.
        /// </summary>
        private void ExpandAndSelectPath(string fullPath)
        {
            // Finds a starting node whose Tag is a prefix of the target path. It then walks down
            // one path segment per loop pass, loading placeholders on the way, and selects the
            // final node. Any exception just stops the walk.
            try
            {
                // For example, "C:\Users\Me\" becomes "C:\Users\Me". A drive root such as "C:\"
                // becomes "C:".
                fullPath = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(fullPath))
                    return;

                // In welcher Root-Gruppe liegt der Ordner?
                var root = Path.GetPathRoot(fullPath);
                // A path without a root cannot be matched against any drive or folder node.
                if (string.IsNullOrEmpty(root))
                    return;

                TreeViewItem? currentParent = null;
                string currentParentPath = "";

                // Only the two group nodes are top-level items, and neither has a Tag, so the
                // match on the drive root never fires here. In practice the path is found through
                // the children: the first child whose folder holds the path wins, so a
                // quick-access folder is chosen over its drive.
                foreach (var rootNode in FolderTreeView.Items.OfType<TreeViewItem>())
                {
                    var nodeTag = rootNode.Tag as string;
                    if (nodeTag != null && string.Equals(nodeTag.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        currentParent = rootNode;
                        break;
                    }

                    // Drives-Gruppe / Quick-Access-Gruppe: Kinder durchsuchen
                    foreach (var child in rootNode.Items.OfType<TreeViewItem>())
                    {
                        var childTag = child.Tag as string;
                        // The prefix test ends at a separator: a folder tagged "C:\Data" matches
                        // "C:\Data" and "C:\Data\x" but not "C:\Database", and the trimmed drive
                        // root "C:" matches its drive's Tag "C:\".
                        if (childTag != null && (fullPath + '\\').StartsWith(childTag.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
                        {
                            rootNode.IsExpanded = true;
                            currentParent = child;
                            break;
                        }
                    }

                    if (currentParent != null) break;
                }

                // No quick-access folder or ready drive contains the path, so nothing is expanded
                // or selected.
                if (currentParent == null) return;

                // Trimming keeps currentParentPath free of a trailing separator, which the
                // Substring below relies on.
                currentParentPath = (currentParent.Tag as string)?.TrimEnd('\\') ?? "";

                // Wenn der Root-Treffer bereits direkt der Ziel-Ordner ist -> fertig
                if (string.Equals(currentParentPath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Selecting the node raises SelectedItemChanged, which sets _selectedFolder
                    // and loads the file list.
                    currentParent.IsSelected = true;
                    return;
                }

                // Relativen Pfad in Segmenten absteigen
                while (true)
                {
                    // Platzhalter-Loading durch echte Unterordner ersetzen
                    if (currentParent.Items.Count == 1 &&
                        currentParent.Items[0] is TreeViewItem placeholder &&
                        placeholder.Header?.ToString() == Strings.Get("common.loading"))
                    {
                        // Same placeholder replacement as FolderItem_Expanded. When IsExpanded is
                        // set next, the Expanded event finds no placeholder and does not load
                        // twice.
                        currentParent.Items.Clear();
                        LoadSubfolders(currentParent);
                    }

                    currentParent.IsExpanded = true;

                    // Trace: the target is "C:\Users\Me\Reports" and the start node is drive
                    // "C:\". The relative part is "Users\Me\Reports", the first segment is
                    // "Users", and nextFullPath is "C:\Users". That value matches the Tag of the
                    // child produced by Directory.GetDirectories.
                    var relative = fullPath.Substring(currentParentPath.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var firstSegment = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    // No segment remains, so the walk ends without selecting anything further.
                    if (string.IsNullOrEmpty(firstSegment)) break;

                    // The separator keeps a drive ("C:") from giving a drive-relative "C:Users".
                    var nextFullPath = Path.Combine(currentParentPath + Path.DirectorySeparatorChar, firstSegment);

                    // Letztes Segment: diesen Knoten selektieren
                    if (string.Equals(nextFullPath, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the target folder is hidden or system, LoadSubfolders never created a
                        // node for it. The loop then finds nothing, and the parent stays expanded
                        // with no selection.
                        foreach (var child in currentParent.Items.OfType<TreeViewItem>())
                        {
                            var childTag = child.Tag as string;
                            if (childTag != null && string.Equals(childTag, fullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                child.IsSelected = true;
                                return;
                            }
                        }
                        break;
                    }

                    // Im aktuellen Knoten das nächste Segment finden
                    TreeViewItem? next = null;
                    foreach (var child in currentParent.Items.OfType<TreeViewItem>())
                    {
                        var childTag = child.Tag as string;
                        if (childTag != null && string.Equals(childTag, nextFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            next = child;
                            break;
                        }
                    }

                    // The intermediate folder is missing from the tree, because it is hidden,
                    // system, or unreadable. The walk stops with its ancestors left expanded.
                    if (next == null) break;

                    currentParent = next;
                    currentParentPath = nextFullPath;
                }
            }
            catch
            {
                // Ignorieren — TreeView einfach auf Standard belassen
            }
        }

        #endregion

        #region Neue Adresse

        /// <summary>
        /// Creates a subfolder under _selectedFolder using a name the user enters. The name is
        /// trimmed and checked against the invalid file-name characters. An existing folder of that
        /// name is reported rather than reused. Creation errors are shown with the exception
        /// message.
        /// </summary>
        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedFolder))
            {
                MessageBox.Show(Strings.Get("folder.selectParentBody"),
                    Strings.Get("folder.noFolderTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var inputDialog = new InputDialog(Strings.Get("report.newFolderTitle"), Strings.Get("report.newFolderPrompt"), "")
            {
                Owner = this
            };

            if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.InputText))
            {
                var folderName = inputDialog.InputText.Trim();

                // Ungültige Zeichen prüfen
                var invalidChars = Path.GetInvalidFileNameChars();
                if (folderName.Any(c => invalidChars.Contains(c)))
                {
                    MessageBox.Show(Strings.Get("folder.invalidNameBody"),
                        Strings.Get("folder.invalidNameTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Names such as "." or ".." pass the character check. They then resolve to
                // existing folders and are reported as already existing.
                var newFolderPath = Path.Combine(_selectedFolder, folderName);
                try
                {
                    if (Directory.Exists(newFolderPath))
                    {
                        MessageBox.Show(Strings.Get("folder.existsBody"),
                            Strings.Get("folder.existsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    Directory.CreateDirectory(newFolderPath);

                    // TreeView aktualisieren: gewählten Knoten neu laden. Only a folder node is
                    // reloaded; a group header, which has no Tag, keeps its entries.
                    if (FolderTreeView.SelectedItem is TreeViewItem selectedTreeItem && selectedTreeItem.Tag as string == _selectedFolder)
                    {
                        // Reloading replaces every child node, so subfolders that were expanded
                        // under this node collapse and lose their loaded children.
                        selectedTreeItem.Items.Clear();
                        LoadSubfolders(selectedTreeItem);
                        selectedTreeItem.IsExpanded = true;

                        // Neuen Ordner selektieren
                        foreach (TreeViewItem child in selectedTreeItem.Items)
                        {
                            // Selecting the new node moves _selectedFolder to it and shows its
                            // file list, which is empty.
                            if (child.Tag as string == newFolderPath)
                            {
                                child.IsSelected = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Strings.Format("folder.createFailed", ex.Message),
                        Strings.Get("common.error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Speichern/Abbrechen

        /// <summary>
        /// Confirms the target and closes the dialog. The file itself is neither created nor
        /// written here. The caller reads SelectedFilePath when ShowDialog returns true.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedFolder))
            {
                MessageBox.Show(Strings.Get("folder.selectFolderBody"),
                    Strings.Get("folder.noFolderTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Text is trimmed first, so a name of only spaces counts as empty.
            var fileName = FileNameTextBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(fileName))
            {
                MessageBox.Show(Strings.Get("report.enterFileNameBody"),
                    Strings.Get("report.noFileNameTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Sicherstellen, dass .pdf-Endung vorhanden ist
            if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                fileName += ".pdf";

            // For example, "Report" becomes "Report.pdf", while "Report.PDF" is kept unchanged
            // because the extension check ignores case.
            var fullPath = Path.Combine(_selectedFolder, fileName);

            // Answering No returns to the dialog with every input kept, so the user can pick
            // another name.
            if (File.Exists(fullPath))
            {
                var result = MessageBox.Show(Strings.Format("report.replaceConfirmBody", fileName),
                    Strings.Get("report.confirmSaveTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            // SelectedFilePath is assigned only on this path. It stays null after cancelling or
            // closing the window.
            SelectedFilePath = fullPath;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Setting DialogResult to false makes ShowDialog return false, and SelectedFilePath is
        /// left untouched.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A double-click toggles between maximized and normal size. A single press drags the
        /// window, since DragMove needs the left button held down, which this event guarantees.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else
                DragMove();
        }

        #endregion
    }

    /// <summary>
    /// Repräsentiert eine existierende Datei im Ordner
    /// </summary>
    public class ExistingFileItem
    {
        /// <summary>
        /// A plain data holder with no change notification, so editing a property after the item is
        /// added will not refresh the list. DateModified holds text that is already formatted, not
        /// a date.
        /// </summary>
        public string FileName { get; set; } = "";
        public string DateModified { get; set; } = "";
        public string FullPath { get; set; } = "";
    }
}
