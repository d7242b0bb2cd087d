// Stand-in for the Conversion Library (PmdConverter.Preview), which is not in the repository:
// the backend the host supplies for recognising images and finding ImageMagick.
namespace PmdConverter.Preview.Abstractions;

public interface IImagePreviewBackend
{
    bool IsImage(string path);

    /// <summary>The ImageMagick program, or null when none is found.</summary>
    string? FindMagickPath();
}
