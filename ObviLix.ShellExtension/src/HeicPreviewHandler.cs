/*
 * Hosts a WinForms preview inside a window the shell supplies. The shell passes a file path to
 * Initialize and a parent window and rectangle to SetWindow or SetRect, then calls DoPreview.
 * DoPreview rebuilds a white panel, reparents it with SetParent, and fills it with a zoomed image
 * of the bytes PreviewService returns. When the file is missing, the bytes are empty or a step
 * throws, the panel shows a gray centered message instead. _rect is shared state: SetWindow and
 * SetRect store it, and ApplyBounds applies it to whichever panel exists. Unload removes the
 * picture, its backing stream, any error label and the panel.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using ObviLix.Core.Localization;
using ObviLix.Core.Preview;

namespace ObviLix.ShellExtension;

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left, Top, Right, Bottom;
}

[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int X, Y;
}

[StructLayout(LayoutKind.Sequential)]
public struct MSG
{
    public nint hwnd;
    public uint message;
    public nint wParam;
    public nint lParam;
    public uint time;
    public POINT pt;
}

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000114-0000-0000-C000-000000000046")]
public interface IOleWindow
{
    void GetWindow(out nint phwnd);
    void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
}

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352")]
public interface IObjectWithSite
{
    void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
    void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
}

[ComVisible(false)]
[Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567893")]
public sealed class HeicPreviewHandler : IPreviewHandler, IInitializeWithFile, IOleWindow, IObjectWithSite
{
    /// <summary>
    /// Log lines go under the local application data folder, and Log creates the ObviLix directory
    /// on the first write if it is absent.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObviLix", "preview-handler.log");

    /// <summary>
    /// Static, so the saved or Windows default language is applied once per process rather than per
    /// handler instance, and only when an error message is about to be shown.
    /// </summary>
    private static bool _stringsApplied;
    private string? _filePath;
    private nint _parentHwnd;
    private RECT _rect;
    private Panel? _host;
    private PictureBox? _pictureBox;
    /// <summary>
    /// Kept open while the image is displayed, because a GDI+ Image created from a stream needs
    /// that stream for its whole lifetime; Unload disposes it after the image.
    /// </summary>
    private MemoryStream? _imageStream;
    private Label? _errorLabel;
    private object? _site;

    [DllImport("user32.dll")]
    private static extern nint SetParent(nint hWndChild, nint hWndNewParent);

    [DllImport("user32.dll")]
    private static extern nint GetFocus();

    private static void Log(string message)
    {
        // Any failure while logging is swallowed, so writing diagnostics cannot interrupt the
        // preview itself.
        try
        {
            var dir = Path.GetDirectoryName(LogPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    public void Initialize(string pszFilePath, uint grfMode)
    {
        Log($"Initialize: path={pszFilePath}, grfMode={grfMode}");
        _filePath = pszFilePath;
    }

    public void SetWindow(nint hwnd, ref RECT rect)
    {
        Log($"SetWindow: hwnd={hwnd}, rect=({rect.Left},{rect.Top},{rect.Right},{rect.Bottom})");
        _parentHwnd = hwnd;
        _rect = rect;
        // If a preview is already showing, its panel is moved into the new parent and resized at
        // once; otherwise the stored values wait for DoPreview.
        if (_host != null && _host.IsHandleCreated)
        {
            SetParent(_host.Handle, _parentHwnd);
            ApplyBounds();
        }
    }

    public void SetRect(ref RECT rect)
    {
        Log($"SetRect: rect=({rect.Left},{rect.Top},{rect.Right},{rect.Bottom})");
        _rect = rect;
        ApplyBounds();
    }

    public void DoPreview()
    {
        Log($"DoPreview: filePath={_filePath}, parentHwnd={_parentHwnd}");
        // Clears any previous preview first, so calling DoPreview again replaces the old controls
        // instead of stacking new ones on them.
        Unload();

        try
        {
            _host = new Panel { BackColor = Color.White };
            // Forces the panel's window handle to exist now, because SetParent below needs a real
            // window handle.
            _host.CreateControl();
            Log($"DoPreview: panel created, handle={_host.Handle}");

            SetParent(_host.Handle, _parentHwnd);
            ApplyBounds();
            _host.Visible = true;
        }
        catch (Exception ex)
        {
            // Without a host panel nothing can be shown, not even an error label, so the method
            // stops here.
            Log($"DoPreview: FAILED to create host panel: {ex}");
            return;
        }

        try
        {
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
            {
                Log("DoPreview: file not found or empty path");
                EnsureStringsApplied();
                ShowError(Strings.Get("preview.fileNotFound"));
                return;
            }

            Log("DoPreview: calling PreviewService.GeneratePreviewAsync...");
            // Waits synchronously for the preview bytes, which may come back null; that case is
            // handled just below.
            var bytes = new PreviewService().GeneratePreviewAsync(_filePath, 1200).GetAwaiter().GetResult();
            Log($"DoPreview: preview generated, bytes={bytes?.Length ?? 0}");

            if (bytes == null || bytes.Length == 0)
            {
                EnsureStringsApplied();
                ShowError(Strings.Get("preview.couldNotGenerate"));
                return;
            }

            _imageStream = new MemoryStream(bytes);
            var image = Image.FromStream(_imageStream);
            Log($"DoPreview: image loaded, size={image.Width}x{image.Height}");

            _pictureBox = new PictureBox
            {
                Image = image,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            _host.Controls.Add(_pictureBox);
            Log("DoPreview: SUCCESS — preview displayed");
        }
        catch (Exception ex)
        {
            Log($"DoPreview: EXCEPTION: {ex}");
            EnsureStringsApplied();
            // Failures from preview generation, image decoding or control creation all end up here
            // and are shown in the panel with the exception message, rather than propagating to
            // the shell.
            ShowError(Strings.Format("preview.error", ex.Message));
        }
    }

    public void Unload()
    {
        if (_pictureBox != null)
        {
            // The image is disposed before its PictureBox and before the stream it was decoded
            // from.
            _pictureBox.Image?.Dispose();
            _pictureBox.Dispose();
            _pictureBox = null;
        }
        _imageStream?.Dispose();
        _imageStream = null;
        _errorLabel?.Dispose();
        _errorLabel = null;
        if (_host != null)
        {
            _host.Dispose();
            _host = null;
        }
    }

    public void SetFocus()
    {
        _host?.Focus();
    }

    public void QueryFocus(out nint phwnd)
    {
        // Reports the window that has focus for the calling thread, which is not necessarily the
        // host panel.
        phwnd = GetFocus();
    }

    public uint TranslateAccelerator(ref MSG pmsg)
    {
        return 1;
    }

    public void GetWindow(out nint phwnd)
    {
        // Gives a zero handle before DoPreview has built a panel and after Unload has removed it.
        phwnd = _host != null && _host.IsHandleCreated ? _host.Handle : IntPtr.Zero;
    }

    public void ContextSensitiveHelp(bool fEnterMode)
    {
    }

    public void SetSite(object pUnkSite)
    {
        _site = pUnkSite;
    }

    public void GetSite(ref Guid riid, out object ppvSite)
    {
        ppvSite = _site!;
    }

    private void ApplyBounds()
    {
        // Converts the shell's edge coordinates to a width and height: a rect of (10,20,410,320)
        // gives a 400 by 300 panel placed at (10,20). Does nothing while no panel exists.
        _host?.SetBounds(_rect.Left, _rect.Top, _rect.Right - _rect.Left, _rect.Bottom - _rect.Top);
    }

    private static void EnsureStringsApplied()
    {
        if (_stringsApplied) return;
        Strings.ApplySavedOrWindowsDefault();
        _stringsApplied = true;
    }

    private void ShowError(string message)
    {
        // Fills the panel with centered gray text on white; the label is created but not added
        // when no panel exists.
        _errorLabel = new Label
        {
            Text = message,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Gray,
            BackColor = Color.White
        };
        _host?.Controls.Add(_errorLabel);
    }
}
