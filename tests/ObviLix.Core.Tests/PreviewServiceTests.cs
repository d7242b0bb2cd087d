/*
 * Tests PreviewService previews and metadata on real HEIC files, on a file that is not an image,
 * and on a HEIC encoded from a JPEG with known EXIF values. It also checks that MetadataReader
 * recognises HEIC paths. The first test deletes its source after one preview, so any later preview
 * can only come from the cache.
 */
using ImageMagick;
using ObviLix.Core.Preview;

namespace ObviLix.Core.Tests;

public class PreviewServiceTests
{
    [Fact]
    public async Task Preview_FitsMaxDimension_AndIsCachedPerSizeUntilClearCache()
    {
        var path = TestImages.Heic(Path.Combine(TestImages.TempFolder(), "a.heic"), 400, 200);
        var service = new PreviewService();

        // A 400x200 source at a maximum of 100 gives a 100x50 BMP.
        var bytes = await service.GeneratePreviewAsync(path, 100);
        using (var image = new MagickImage(bytes!))
            Assert.Equal((MagickFormat.Bmp, 100u, 50u), (image.Format, image.Width, image.Height));
        // This source has no camera EXIF, so Camera is null.
        Assert.Null((await service.GetBasicMetadataAsync(path)).Camera);

        // With the source gone, only the cache can answer.
        File.Delete(path);
        // Assert.Same shows the cached array itself is returned; the cache is kept per size, so
        // size 50 misses and the deleted file yields null.
        Assert.Same(bytes, await service.GeneratePreviewAsync(path, 100));
        Assert.Null(await service.GeneratePreviewAsync(path, 50));
        // ClearCache drops all entries, so size 100 now misses too.
        service.ClearCache();
        Assert.Null(await service.GeneratePreviewAsync(path, 100));
    }

    [Fact]
    public async Task BrokenFile_GivesNoPreview_AndMetadataWithoutDimensions()
    {
        var path = Path.Combine(TestImages.TempFolder(), "broken.heic");
        File.WriteAllText(path, "not an image");
        var service = new PreviewService();

        Assert.Null(await service.GeneratePreviewAsync(path, 100));
        // The file name and its 12-byte size are still given; width and height are 0, and date and
        // camera are null.
        Assert.Equal(new ImageBasicMetadata("broken.heic", 12, 0, 0, null, null), await service.GetBasicMetadataAsync(path));
    }

    [Fact]
    public async Task Metadata_GivesSizeDimensionsCameraAndExif()
    {
        var folder = TestImages.TempFolder();
        var jpg = Path.Combine(folder, "camera.jpg");
        // A 120x80 teal JPEG with EXIF values set is encoded to HEIC by HeifEnc, so the values
        // come through a real HEIC file.
        using (var image = new MagickImage(MagickColors.Teal, 120, 80))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "Acme");
            exif.SetValue(ExifTag.Model, "Snap 1");
            exif.SetValue(ExifTag.DateTimeOriginal, "2024:05:06 07:08:09");
            exif.SetValue(ExifTag.ISOSpeedRatings, [100, 200]);
            image.SetProfile(exif);
            image.Write(jpg);
        }
        var path = Path.Combine(folder, "camera.heic");
        TestImages.HeifEnc(jpg, path);
        var service = new PreviewService();

        var meta = await service.GetBasicMetadataAsync(path);
        // The camera is Make and Model joined by a space, and the date keeps the EXIF text form.
        Assert.Equal(new ImageBasicMetadata("camera.heic", new FileInfo(path).Length, 120, 80, "2024:05:06 07:08:09", "Acme Snap 1"), meta);
        var all = (await service.GetFullExifAsync(path))!;
        Assert.Contains(new KeyValuePair<string, string>("Model", "Snap 1"), all);
        // The full EXIF list joins an array value with ", ".
        Assert.Contains(new KeyValuePair<string, string>("ISOSpeedRatings", "100, 200"), all);
    }

    [Theory]
    [InlineData("photo.heic", true)]
    [InlineData("PHOTO.HEIF", true)]
    [InlineData("photo.jpg", false)]
    [InlineData("heic", false)]
    public void IsSupportedFile_AnswersForHeicExtensions(string path, bool expected)
        => Assert.Equal(expected, MetadataReader.IsSupportedFile(path));
}
