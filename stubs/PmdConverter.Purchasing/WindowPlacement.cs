// Stand-in for the checkout library PmdConverter.Purchasing: remembering a window's placement.
using System.Windows;

namespace PmdConverter.Purchasing;

public sealed record WindowPlacementData(double Left, double Top, double Width, double Height, bool Maximized);

public static class WindowPlacement
{
    /// <summary>
    /// Restores the placement <paramref name="load"/> gives when it fits on the screens, and hands
    /// the window's placement to <paramref name="save"/> when it closes.
    /// </summary>
    public static void Attach(Window window, Func<WindowPlacementData?> load, Action<WindowPlacementData> save)
    {
        if (load() is { } saved && FitsOnScreen(saved))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
            window.Width = saved.Width;
            window.Height = saved.Height;
            if (saved.Maximized)
                window.WindowState = WindowState.Maximized;
        }

        // Closing, not Closed: RestoreBounds is empty once the window is closed.
        window.Closing += (_, _) =>
        {
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (!bounds.IsEmpty)
                save(new WindowPlacementData(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                    window.WindowState == WindowState.Maximized));
        };
    }

    /// <summary>A placement from saved values, or null when they are not finite or the size is not positive.</summary>
    public static WindowPlacementData? TryLoad(double left, double top, double width, double height, string? state)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0)
            return null;
        return new WindowPlacementData(left, top, width, height,
            string.Equals(state, nameof(WindowState.Maximized), StringComparison.OrdinalIgnoreCase));
    }

    private static bool FitsOnScreen(WindowPlacementData p)
    {
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        return screen.Contains(new Rect(p.Left, p.Top, p.Width, p.Height));
    }
}
