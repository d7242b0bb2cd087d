using System.Text;

namespace ObviLix.Core.Conversion;

/// <summary>
/// Builds ImageMagick argv without invoking magick — unit-testable, Windows-safe path embedding.
/// sRGB conversion uses -profile with bundled sRGB.icc (portable ImageMagick Q16-HDRI legacy builds do not support -colorspace).
/// </summary>
public static class MagickConvertArgsBuilder
{
    /// <summary>
    /// The ICC profile is expected beside the magick executable, e.g. "C:\tools\magick.exe" gives
    /// "C:\tools\sRGB.icc".
    /// </summary>
    public static string ResolveSrgbIccPath(string magickPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(magickPath);
        // A bare file name has no directory part, so it is rejected rather than resolving against
        // the working directory.
        return Path.Combine(Path.GetDirectoryName(magickPath) ?? throw new ArgumentException("ImageMagick path has no directory.", nameof(magickPath)), "sRGB.icc");
    }

    /// <summary>
    /// Produces a single-file converter command (HEIC → JPEG/PNG/PDF/WebP).
    /// </summary>
    public static string Build(string inputPath, string outputPath, bool stripMetadata, bool convertToSrgb, string? srgbIccPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (convertToSrgb && string.IsNullOrWhiteSpace(srgbIccPath))
        {
            throw new ArgumentException("sRGB ICC path is required when convertToSrgb is true.", nameof(srgbIccPath));
        }

        // The first -profile converts from the embedded profile before -strip removes it; the
        // second attaches the sRGB profile again so it survives in the output.
        if (stripMetadata && convertToSrgb)
        {
            return $"{Quote(inputPath)} -profile {Quote(srgbIccPath!)} -strip -profile {Quote(srgbIccPath!)} {Quote(outputPath)}";
        }

        if (stripMetadata)
        {
            return $"{Quote(inputPath)} -strip {Quote(outputPath)}";
        }

        if (convertToSrgb)
        {
            return $"{Quote(inputPath)} -profile {Quote(srgbIccPath!)} {Quote(outputPath)}";
        }

        return $"{Quote(inputPath)} {Quote(outputPath)}";
    }

    /// <summary>
    /// Wraps a value in double quotes using Windows command-line escaping rules,
    /// so embedded quotes or trailing backslashes cannot split or extend the argument.
    /// </summary>
    private static string Quote(string value)
    {
        // Backslashes are counted rather than copied, because their meaning depends on whether a
        // quote follows.
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote, e.g. a\"
                // becomes a\\\".
                sb.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                // Backslashes not followed by a quote are literal and pass through unchanged.
                sb.Append('\\', backslashes);
            }

            backslashes = 0;
            sb.Append(c);
        }

        // Trailing backslashes are doubled so they do not escape the closing quote, e.g. C:\dir\
        // becomes "C:\dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
