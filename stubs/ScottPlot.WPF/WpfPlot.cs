// Stand-in for the ScottPlot.WPF package, which is not available here: a WPF control that shows its
// ScottPlot Plot, drawn by the ScottPlot package into a PNG at the control's size each time Refresh()
// is called. It reads no mouse or keyboard input.
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : UserControl
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Fill };

    public WpfPlot() => Content = _image;

    public Plot Plot { get; } = new();

    public PlotInputSettings UserInputProcessor { get; } = new();

    /// <summary>Draws the plot at the control's current size in device pixels; nothing while it has no size.</summary>
    public void Refresh()
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var width = (int)(ActualWidth * scale);
        var height = (int)(ActualHeight * scale);
        if (width < 1 || height < 1)
            return;

        Plot.ScaleFactor = scale;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }
}

/// <summary>
/// Whether the user may pan and zoom. The stand-in forwards no input to the plot either way; the app
/// turns it off on every plot.
/// </summary>
public sealed class PlotInputSettings
{
    public bool IsEnabled { get; set; } = true;
}
