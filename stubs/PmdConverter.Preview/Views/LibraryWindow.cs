// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// the library window ConversionLibraryHost.OpenLibrary opens, built in code.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using static PmdConverter.Preview.Localization.LibraryStrings;

namespace PmdConverter.Preview.Views;

/// <summary>
/// The images of one library folder (with subfolders) as thumbnails, and a search over their
/// file names and the OCR text beside them (&lt;image&gt;.txt). Each search by a user without
/// Plus counts against the search trial and is refused once the trial is used up.
/// </summary>
internal sealed class LibraryWindow : Window
{
    private const int ThumbnailSize = 160;
    private readonly List<(string Path, Button Tile, Image Image)> _items = [];
    private readonly TextBox _query = new() { MinWidth = 260, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _trial = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = Ui.Text("");
    private readonly CancellationTokenSource _closing = new();

    public LibraryWindow(string? folder)
    {
        Title = folder is null ? Get(Library_Title) : $"{Get(Library_Title)} – {folder}";
        Width = 960;
        Height = 680;

        var search = Ui.Button(Get(Library_Search));
        search.IsDefault = true;
        search.Click += (_, _) => Search();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        bar.Children.Add(_query);
        bar.Children.Add(search);
        bar.Children.Add(_trial);

        var tiles = new WrapPanel { Margin = new Thickness(8) };
        var body = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        body.Children.Add(bar);
        _status.Margin = new Thickness(12, 0, 12, 0);
        DockPanel.SetDock(_status, Dock.Top);
        body.Children.Add(_status);
        body.Children.Add(new ScrollViewer { Content = tiles });
        Content = body;

        var backend = PreviewBootstrap.Backend;
        if (folder is not null && Directory.Exists(folder) && backend is not null)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var path in Directory.EnumerateFiles(folder, "*", options).Where(backend.IsImage).Order())
            {
                var image = new Image { Width = ThumbnailSize, Height = ThumbnailSize };
                var name = new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = ThumbnailSize };
                var content = new StackPanel();
                content.Children.Add(image);
                content.Children.Add(name);
                var tile = new Button { Content = content, Margin = new Thickness(4), Padding = new Thickness(4), ToolTip = path };
                tile.Click += (_, _) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                tiles.Children.Add(tile);
                _items.Add((path, tile, image));
            }
        }

        if (_items.Count == 0)
            _status.Text = Get(Library_Empty);

        UpdateTrial();
        Loaded += (_, _) => LoadThumbnails();
        Closed += (_, _) => _closing.Cancel();
    }

    private async void LoadThumbnails()
    {
        foreach (var (path, _, image) in _items)
        {
            var source = await Task.Run(() => Thumbnail(path));
            if (_closing.IsCancellationRequested)
                return;
            image.Source = source;
        }
    }

    private void Search()
    {
        var query = _query.Text.Trim();
        if (query.Length > 0 && !SearchTrial.TryUse())
        {
            UpdateTrial();
            LibraryMessageDialog.ShowInfo(this, Get(Library_Title), Format(SearchTrial_UsedUp, SearchTrial.Limit));
            return;
        }

        UpdateTrial();
        var shown = 0;
        foreach (var (path, tile, _) in _items)
        {
            var match = query.Length == 0 || Matches(path, query);
            tile.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match)
                shown++;
        }

        _status.Text = _items.Count == 0 ? Get(Library_Empty) : shown == 0 ? Format(Library_NoMatches, query) : "";
    }

    private static bool Matches(string path, string query)
    {
        if (Path.GetFileName(path).Contains(query, StringComparison.CurrentCultureIgnoreCase))
            return true;
        var text = path + ".txt";
        return File.Exists(text) && File.ReadAllText(text).Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    private void UpdateTrial()
    {
        var status = SearchTrial.Status();
        _trial.Text = PreviewBootstrap.HasPlus ? "" : Format(SearchTrial_Remaining, status.Remaining, status.Limit);
    }

    /// <summary>
    /// A small thumbnail: decoded by WPF when it reads the format, else made by the backend's
    /// ImageMagick into a temporary PNG. Null when neither can.
    /// </summary>
    private static BitmapSource? Thumbnail(string path)
    {
        try
        {
            return Decode(path);
        }
        catch (Exception)
        {
            // WPF can't decode this file (no codec for the format): ImageMagick makes it instead.
        }

        var magick = PreviewBootstrap.Backend?.FindMagickPath();
        if (magick is null)
            return null;

        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        try
        {
            var start = new ProcessStartInfo(magick) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add(path + "[0]");
            start.ArgumentList.Add("-thumbnail");
            start.ArgumentList.Add($"{ThumbnailSize}x{ThumbnailSize}");
            start.ArgumentList.Add(temp);
            using (var process = Process.Start(start)!)
                process.WaitForExit();
            return File.Exists(temp) ? Decode(temp) : null;
        }
        finally
        {
            File.Delete(temp);
        }
    }

    private static BitmapSource Decode(string path)
    {
        using var stream = File.OpenRead(path);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = ThumbnailSize;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
