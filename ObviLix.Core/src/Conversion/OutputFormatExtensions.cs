/*
 * Maps each OutputFormat value to its file extension, a short chart label and a display name.
 */
namespace ObviLix.Core.Conversion;

public static class OutputFormatExtensions
{
    /// <summary>Short token for charts / compact UI (always uppercase).</summary>
    public static string GetChartLabel(this OutputFormat format)
        => format.GetExtension().TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Any value other than the four listed throws ArgumentOutOfRangeException. GetChartLabel is
    /// derived from this result, so ".webp" becomes "WEBP".
    /// </summary>
    public static string GetExtension(this OutputFormat format)
        => format switch
        {
            OutputFormat.Jpg => ".jpg",
            OutputFormat.Png => ".png",
            OutputFormat.Pdf => ".pdf",
            OutputFormat.Webp => ".webp",
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };

    /// <summary>
    /// Unknown values throw here too, so a new format needs a case in each switch.
    /// </summary>
    public static string GetDisplayName(this OutputFormat format)
        => format switch
        {
            OutputFormat.Jpg => "JPEG Image (.jpg)",
            OutputFormat.Png => "PNG Image (.png)",
            OutputFormat.Pdf => "PDF Document (.pdf)",
            OutputFormat.Webp => "WebP Image (.webp)",
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };
}
