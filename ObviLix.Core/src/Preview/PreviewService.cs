using System.Collections.Concurrent;
using System.Diagnostics;
using ImageMagick;
using ObviLix.Core.Services;

namespace ObviLix.Core.Preview;

/// <summary>Width and Height are 0 and DateTaken/Camera null when the image can't be read.</summary>
public sealed record ImageBasicMetadata(string FileName, long FileSize, int Width, int Height, string? DateTaken, string? Camera);

/// <summary>
/// Previews come from the HeicDecoder program beside the running app, as BMP bytes; metadata and
/// EXIF are read with Magick.NET.
/// </summary>
public class PreviewService
{
    private readonly ConcurrentDictionary<(string Path, int MaxDimension), byte[]> _cache = new();

    /// <summary>Null when the decoder can't decode the file; successful previews are cached until <see cref="ClearCache"/>.</summary>
    public async Task<byte[]?> GeneratePreviewAsync(string path, int maxDimension, CancellationToken ct = default)
    {
        if (_cache.TryGetValue((path, maxDimension), out var cached)) return cached;

        var decoder = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "HeicDecoder.exe" : "HeicDecoder");
        var bmp = Path.Combine(Path.GetTempPath(), $"obvilix-preview-{Guid.NewGuid():N}.bmp");
        try
        {
            var (exitCode, _) = await ConversionService.RunAsync(
                new ProcessStartInfo(decoder) { ArgumentList = { path, bmp, maxDimension.ToString() } }, ct);
            // Exit codes: 0 written, 1 bad usage, 2 the image could not be loaded or converted.
            if (exitCode != 0) return null;
            var bytes = await File.ReadAllBytesAsync(bmp, ct);
            _cache[(path, maxDimension)] = bytes;
            return bytes;
        }
        finally
        {
            File.Delete(bmp);
        }
    }

    public Task<ImageBasicMetadata> GetBasicMetadataAsync(string path, CancellationToken ct = default) => Task.Run(() =>
    {
        var file = new FileInfo(path);
        try
        {
            using var image = new MagickImage();
            image.Ping(path);
            var exif = image.GetExifProfile();
            var camera = $"{exif?.GetValue(ExifTag.Make)?.Value} {exif?.GetValue(ExifTag.Model)?.Value}".Trim();
            return new ImageBasicMetadata(file.Name, file.Length, (int)image.Width, (int)image.Height,
                exif?.GetValue(ExifTag.DateTimeOriginal)?.Value, camera is "" ? null : camera);
        }
        catch (MagickException)
        {
            return new ImageBasicMetadata(file.Name, file.Length, 0, 0, null, null);
        }
    }, ct);

    /// <summary>Every EXIF tag with its value as text (array elements comma-separated); null when the file has no EXIF.</summary>
    public Task<IEnumerable<KeyValuePair<string, string>>?> GetFullExifAsync(string path) => Task.Run(() =>
    {
        using var image = new MagickImage();
        image.Ping(path);
        return image.GetExifProfile()?.Values
            .Select(value => new KeyValuePair<string, string>(value.Tag.ToString(), value.GetValue() is Array array
                ? string.Join(", ", array.Cast<object>())
                : value.ToString() ?? ""))
            .ToList() as IEnumerable<KeyValuePair<string, string>>;
    });

    public void ClearCache() => _cache.Clear();
}
