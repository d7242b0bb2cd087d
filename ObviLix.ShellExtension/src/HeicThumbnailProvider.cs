/*
 * Produces shell thumbnails. Initialize stores the stream the shell supplies, and GetThumbnail
 * reads that stream in full from the start and decodes it with Magick.NET. It then scales the
 * image to fit a cx by cx square, converts it through BMP bytes into a GDI+ Bitmap, and returns an
 * HBITMAP.
 */
using System.Drawing;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ImageMagick;
using ObviLix.Core;

namespace ObviLix.ShellExtension;

public enum WTS_ALPHATYPE
{
    WTSAT_UNKNOWN = 0,
    WTSAT_RGB = 1,
    WTSAT_ARGB = 2
}

[ComVisible(false)]
[Guid("B2C3D4E5-F6A7-8901-BCDE-F12345678904")]
public sealed class HeicThumbnailProvider : IThumbnailProvider, IInitializeWithStream
{
    private IStream? _stream;

    public void Initialize(IStream pstream, uint grfMode)
    {
        _stream = pstream;
    }

    public void GetThumbnail(uint cx, out nint phbmp, out WTS_ALPHATYPE pdwAlpha)
    {
        phbmp = IntPtr.Zero;
        pdwAlpha = WTS_ALPHATYPE.WTSAT_RGB;

        try
        {
            // With no stream or no data, the method returns normally with a zero bitmap.
            if (_stream == null) return;

            var data = ReadAllBytes(_stream);
            if (data.Length == 0) return;

            using var image = new MagickImage(data);
            // Aspect ratio is kept, so a 4000x3000 image with cx 256 becomes 256x192.
            image.Resize(new MagickGeometry(cx, cx) { IgnoreAspectRatio = false });
            image.Format = MagickFormat.Bmp;

            using var ms = new MemoryStream(image.ToByteArray());
            using var bitmap = new Bitmap(ms);
            // GetHbitmap creates a separate GDI bitmap that outlives the disposed Bitmap, and the
            // caller owns it.
            phbmp = bitmap.GetHbitmap();
            pdwAlpha = WTS_ALPHATYPE.WTSAT_RGB;
        }
        catch
        {
            phbmp = IntPtr.Zero;
            // Rethrown so the shell gets the failure's HRESULT, not success with no bitmap.
            throw;
        }
    }

    private static byte[] ReadAllBytes(IStream stream)
    {
        // Seeks to origin 0, the start of the stream, so the whole stream is read wherever the
        // shell left the position.
        stream.Seek(0, 0, IntPtr.Zero);
        using var ms = new MemoryStream();
        var buf = new byte[65536];
        while (true)
        {
            // Read reports its byte count through this unmanaged 4-byte buffer, and a count of
            // zero ends the loop.
            var cbRead = Marshal.AllocCoTaskMem(4);
            try
            {
                stream.Read(buf, buf.Length, cbRead);
                var read = Marshal.ReadInt32(cbRead);
                if (read <= 0) break;
                ms.Write(buf, 0, read);
            }
            finally
            {
                Marshal.FreeCoTaskMem(cbRead);
            }
        }
        return ms.ToArray();
    }
}
