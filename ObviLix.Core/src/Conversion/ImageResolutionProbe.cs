using ImageMagick;

namespace ObviLix.Core.Conversion;

/// <summary>
/// Reads pixel dimensions via native Magick path string (UTF-16/PWSTR). Do not use MagickImageInfo(byte[]) for this.
/// </summary>
public static class ImageResolutionProbe
{
    /// <summary>
    /// Returns true only when both dimensions are positive; on any failure both outs are reset to
    /// zero so callers never see partial values.
    /// </summary>
    public static bool TryGetDimensions(string? path, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Passing the path string lets the native reader open the file itself rather than
            // loading all bytes into memory first.
            var info = new MagickImageInfo(path);
            width = (int)info.Width;
            height = (int)info.Height;
            return width > 0 && height > 0;
        }
        catch
        {
            width = 0;
            height = 0;
            return false;
        }
    }

    /// <summary>
    /// Map via actual pixel dimensions (when decodable). Uses <see cref="ConversionMegapixelBuckets.FromDimensions"/>.
    /// Do not substitute file-size proxies here.
    /// </summary>
    public static string MegapixelBucketForPath(string path)
    {
        if (!TryGetDimensions(path, out var w, out var h))
        {
            // Undecodable or missing files fall into a single "Unknown" bucket instead of
            // throwing.
            return ConversionMegapixelBuckets.Unknown;
        }

        return ConversionMegapixelBuckets.FromDimensions(w, h);
    }
}
