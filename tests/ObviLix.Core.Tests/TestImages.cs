using System.Diagnostics;

namespace ObviLix.Core.Tests;

/// <summary>Makes the HEIC files the tests read, with Debian's ImageMagick, which writes HEIC here.</summary>
internal static class TestImages
{
    /// <summary>Runs ImageMagick's convert with the given arguments and fails the test when it fails.</summary>
    public static void Convert(params string[] arguments)
    {
        var start = new ProcessStartInfo("/usr/bin/convert") { RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>A width×height HEIC gradient at <paramref name="path"/>.</summary>
    public static string Heic(string path, int width, int height)
    {
        Convert("-size", $"{width}x{height}", "gradient:red-blue", path);
        return path;
    }

    /// <summary>Encodes a JPEG as HEIC with libheif's heif-enc, which, unlike convert, keeps the JPEG's EXIF.</summary>
    public static void HeifEnc(string jpg, string heic)
    {
        using var process = Process.Start("/usr/bin/heif-enc", ["-o", heic, jpg])!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>A fresh empty folder under the system temp folder.</summary>
    public static string TempFolder()
        => Directory.CreateTempSubdirectory("obvilix-test-").FullName;

    /// <summary>
    /// A 16×16 HEIC at <paramref name="path"/> whose EXIF names the camera maker
    /// <paramref name="make"/>: a JPEG with that EXIF, encoded by libheif's heif-enc.
    /// </summary>
    public static string HeicWithExif(string path, string make)
    {
        var jpeg = path + ".jpg";
        using (var image = new ImageMagick.MagickImage(ImageMagick.MagickColors.Red, 16, 16))
        {
            var exif = new ImageMagick.ExifProfile();
            exif.SetValue(ImageMagick.ExifTag.Make, make);
            image.SetProfile(exif);
            image.Write(jpeg);
        }

        HeifEnc(jpeg, path);
        File.Delete(jpeg);
        return path;
    }
}
