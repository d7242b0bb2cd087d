/*
 * Checks that ConversionActivityLabels names a file by its content first and by its extension
 * second, and falls back to the catalog's generic label otherwise. The fact builds a temp folder
 * with a real HEIC, copies of it under a JPEG name and a camera-raw name, a text file named .png
 * and an AVIF-style header in a .dat file, then labels each one. The theories check the
 * raw-extension test and the mapping from an extension to a label on their own.
 */
using ObviLix.Core.Conversion;
using ObviLix.Core.Localization;

namespace ObviLix.Core.Tests;

public class ActivityLabelTests
{
    [Fact]
    public void LabelsByContentThenByExtension()
    {
        var folder = TestImages.TempFolder();
        var heic = TestImages.Heic(Path.Combine(folder, "real.heic"), 16, 16);
        var disguised = Path.Combine(folder, "photo.jpg");
        // The HEIC bytes under a .jpg name must still be labelled HEIC, so the content outranks
        // the extension here.
        File.Copy(heic, disguised);
        // The same HEIC bytes under a raw extension come back as RAW, so the raw extension wins
        // over the content.
        File.Copy(heic, Path.Combine(folder, "shot.NEF"));
        // Plain text has no recognised header, so this file is labelled from its .png extension.
        File.WriteAllText(Path.Combine(folder, "notes.png"), "plain text");
        // An AVIF file names mif1 too, but is not HEIC.
        File.WriteAllBytes(Path.Combine(folder, "pic.dat"),
            [0, 0, 0, 24, .. "ftypavif"u8, 0, 0, 0, 0, .. "mif1miaf"u8, 0, 0, 0, 8, .. "mdat"u8]);

        Assert.Equal("HEIC", ConversionActivityLabels.FromPath(disguised));
        Assert.Equal("RAW", ConversionActivityLabels.FromPath(Path.Combine(folder, "shot.NEF")));
        Assert.Equal("PNG", ConversionActivityLabels.FromPath(Path.Combine(folder, "notes.png")));
        // The header's major brand is avif, so the file is not taken as HEIC even though mif1 is
        // listed, and the label is the uppercased extension.
        Assert.Equal("DAT", ConversionActivityLabels.FromPath(Path.Combine(folder, "pic.dat")));
        var generic = Strings.Get("activity.file");
        // A name with no extension and a null path both get the generic label, read through
        // Strings so the test holds in any catalog.
        Assert.Equal(generic, ConversionActivityLabels.FromPath(Path.Combine(folder, "README")));
        Assert.Equal(generic, ConversionActivityLabels.FromPath(null));
        // Several paths share a label only when every file gets the same one; HEIC next to PNG
        // falls back to the generic label.
        Assert.Equal("HEIC", ConversionActivityLabels.FromPaths([heic, disguised]));
        Assert.Equal(generic, ConversionActivityLabels.FromPaths([heic, Path.Combine(folder, "notes.png")]));
    }

    [Theory]
    [InlineData("nef", true)]
    [InlineData(".CR2", true)]
    [InlineData("/photos/IMG_1.dng", true)]
    [InlineData("/photos/IMG_1.jpg", false)]
    public void RecognisesCameraRaw(string pathOrExtension, bool expected)
        => Assert.Equal(expected, ConversionActivityLabels.IsCameraRawExtension(pathOrExtension));

    [Theory]
    [InlineData("jpeg", "JPEG")]
    [InlineData(".TIFF", "TIFF")]
    [InlineData(".hif", "HEIC")]
    [InlineData("xyz", "XYZ")]
    public void LabelsAnExtension(string extension, string expected)
        => Assert.Equal(expected, ConversionActivityLabels.FromExtension(extension));
}
