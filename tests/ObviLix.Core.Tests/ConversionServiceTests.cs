/*
 * Runs ConversionService end to end on real files in a temp folder made for each test, with the
 * test class itself as the progress sink. Run builds and initializes a new service on every call,
 * wraps each source as a HeicFileInfo relative to the root and passes every option through to
 * ConvertParallelAsync. Outputs announced through OnConvertedOutputReady collect in _ready, and
 * progress reports collect in _reports. Kind reads an output's first bytes, so the tests check the
 * real format and not only the extension. Dispose deletes the whole tree, and xUnit creates a new
 * instance for each test.
 */
using System.Text;
using ImageMagick;
using ObviLix.Core.Conversion;
using ObviLix.Core.Services;

namespace ObviLix.Core.Tests;

/// <summary>Runs the converter through the magick program on PATH (stubs/ImageMagick on Linux).</summary>
public sealed class ConversionServiceTests : IDisposable, IProgress<ParallelConversionProgress>
{
    /// <summary>
    /// Each test instance gets its own root, so its sources and outputs never meet another test's.
    /// </summary>
    private readonly string _root = TestImages.TempFolder();
    /// <summary>
    /// Each add takes a lock, so outputs announced by parallel conversions cannot corrupt the list.
    /// </summary>
    private readonly List<(string Path, string? Root)> _ready = new();
    private readonly List<ParallelConversionProgress> _reports = new();
    /// <summary>
    /// Runs after each report has been stored; the cancellation test uses it to cancel the run at
    /// the first report.
    /// </summary>
    private Action? _onReport;

    void IProgress<ParallelConversionProgress>.Report(ParallelConversionProgress value)
    {
        lock (_reports) _reports.Add(value);
        // The report is added before the hook runs, so the report that triggers a cancellation is
        // still in the list.
        _onReport?.Invoke();
    }

    /// <summary>
    /// The recursive delete removes sources and outputs together, including the out folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The defaults write a JPG beside each source with overwrite and no metadata, OCR or colour
    /// options, and the "{name}" pattern keeps the source's base name.
    /// </summary>
    private async Task<ConversionResult> Run(string[] sources, OutputFormat format = OutputFormat.Jpg,
        OutputMode mode = OutputMode.InPlaceAlongside, bool keepStructure = false,
        ConflictResolution conflict = ConflictResolution.Overwrite, bool strip = false, bool ocr = false,
        bool srgb = false, string pattern = "{name}", CancellationToken ct = default)
    {
        // The service is disposed when Run returns, so each call starts from fresh state; the
        // conflict test relies on this because the naming counter starts again.
        using var service = new ConversionService
        {
            NamingPattern = pattern,
            LibraryIndexPreferredRoot = "library",
            OnConvertedOutputReady = (path, root) => { lock (_ready) _ready.Add((path, root)); },
        };
        // Conversion needs a successful InitializeAsync first, and the test fails here if the
        // converter cannot start.
        Assert.True(await service.InitializeAsync());
        // The null-forgiving operator assumes Create accepts every source given; relative paths
        // are taken against _root.
        var files = sources.Select(s => HeicFileInfo.Create(s, _root)!).ToList();
        // Output folder is root/out, used by MirrorStructure; _root is also passed as the input
        // root that structure is kept from.
        return await service.ConvertParallelAsync(files, format, mode, Path.Combine(_root, "out"), _root,
            keepStructure, conflict, this, ct, strip, ocr, srgb);
    }

    /// <summary>The format a file's first bytes show, or its text when it is none of the four.</summary>
    private static string Kind(string path)
    {
        // Latin1 turns each byte into one char, so string indices equal byte offsets. PadRight(12)
        // keeps the [1..4] and [8..12] slices valid for short files such as the three-byte "old".
        var head = Encoding.Latin1.GetString(File.ReadAllBytes(path)).PadRight(12);
        // Checks FF D8 for JPEG, "PNG" at bytes 1–3, "%PDF" and "WEBP" at bytes 8–11; anything
        // else returns its trimmed text, so a file overwritten with "old" reads back as "old".
        return head.StartsWith("\xFF\xD8") ? "JPG" : head[1..4] == "PNG" ? "PNG"
            : head.StartsWith("%PDF") ? "PDF" : head[8..12] == "WEBP" ? "WEBP" : head.Trim();
    }

    private string Heic(string name) => TestImages.Heic(Path.Combine(_root, name), 16, 16);

    /// <summary>
    /// For sub/a.heic: both in-place modes write sub/a.jpg beside the source, and MirrorStructure
    /// writes out/sub/a.jpg when keeping structure and out/a.jpg when not.
    /// </summary>
    [Theory]
    [InlineData(OutputMode.InPlaceAlongside, false, "sub/a.jpg")]
    [InlineData(OutputMode.InPlaceReplace, false, "sub/a.jpg")]
    [InlineData(OutputMode.MirrorStructure, true, "out/sub/a.jpg")]
    [InlineData(OutputMode.MirrorStructure, false, "out/a.jpg")]
    public async Task Mode_PlacesTheOutput_AndAnUnreadableSourceFailsAlone(OutputMode mode, bool keepStructure, string expected)
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        var good = Heic("sub/a.heic");
        var bad = Path.Combine(_root, "sub", "bad.heic");
        // A text file with a HEIC name: it must fail on its own while the good file still
        // converts.
        File.WriteAllText(bad, "not an image");

        var result = await Run([good, bad], mode: mode, keepStructure: keepStructure);

        var output = Path.Combine(_root, expected);
        Assert.Equal(output, Assert.Single(result.SuccessfulFiles).OutputPath);
        Assert.Equal("JPG", Kind(output));
        // Only the successful output is announced, and it comes with the LibraryIndexPreferredRoot
        // value set in Run.
        Assert.Equal([(output, "library")], _ready);
        var (failed, _, error) = Assert.Single(result.FailedFiles);
        Assert.Equal(bad, failed.FullPath);
        Assert.NotEmpty(error);
        // Replace deletes only the source that converted.
        Assert.Equal(mode != OutputMode.InPlaceReplace, File.Exists(good));
        Assert.True(File.Exists(bad));
        // The last report covers both files, one success and one failure, and its JPG size total
        // equals the single output's length.
        var last = _reports[^1];
        Assert.Equal((2, 2, 1, 1), (last.CompletedCount, last.TotalFiles, last.Charts.SuccessCount, last.Charts.FailCount));
        Assert.Equal(new FileInfo(output).Length, last.Charts.FormatSizeTotals.Single(t => t.Label == "JPG").Bytes);
    }

    /// <summary>
    /// A second run meets a_0001.png from the first: Overwrite replaces it, AutoRename writes
    /// "a_0001 (1).png" beside it, and Skip writes nothing and names the file in its reason.
    /// </summary>
    [Theory]
    [InlineData(ConflictResolution.Overwrite, "a_0001.png", "PNG")]
    [InlineData(ConflictResolution.AutoRename, "a_0001 (1).png", "old")]
    [InlineData(ConflictResolution.Skip, null, "old")]
    public async Task Conflict_FollowsTheRule_WithTheCounterRestartedEachRun(ConflictResolution conflict, string? expected, string existingAfter)
    {
        // The counter starts again at each run, so the second run meets the first one's file.
        var source = Heic("a.heic");
        var existing = Path.Combine(_root, "a_0001.png");
        // The first run shows that {counter} renders as 0001 for the first file.
        Assert.Equal(existing, Assert.Single((await Run([source], OutputFormat.Png, conflict: conflict, pattern: "{name}_{counter}")).SuccessfulFiles).OutputPath);
        // Replacing the content with "old" lets Kind tell whether the second run touched this
        // file.
        File.WriteAllText(existing, "old");

        var result = await Run([source], OutputFormat.Png, conflict: conflict, pattern: "{name}_{counter}");

        if (expected == null)
        {
            Assert.Empty(result.SuccessfulFiles);
            Assert.Contains("a_0001.png", Assert.Single(result.SkippedFiles).Reason);
        }
        else
            Assert.Equal("PNG", Kind(Assert.Single(result.SuccessfulFiles, f => f.OutputPath == Path.Combine(_root, expected)).OutputPath));
        // The existing file is a PNG again only under Overwrite; the other rules leave "old" in
        // place.
        Assert.Equal(existingAfter, Kind(existing));
    }

    [Fact]
    public async Task AutoRename_GivesSameNamedSourcesOfOneRunTheirOwnFiles()
    {
        Directory.CreateDirectory(Path.Combine(_root, "x"));
        Directory.CreateDirectory(Path.Combine(_root, "y"));

        // Without keepStructure both a.heic sources map to out/a.jpg in the same run, so
        // AutoRename must give one of them " (1)" rather than let it overwrite the other.
        var result = await Run([Heic("x/a.heic"), Heic("y/a.heic")], mode: OutputMode.MirrorStructure, conflict: ConflictResolution.AutoRename);

        // The paths are sorted because the parallel run does not fix which source gets the plain
        // name.
        Assert.Equal([Path.Combine(_root, "out", "a (1).jpg"), Path.Combine(_root, "out", "a.jpg")],
            result.SuccessfulFiles.Select(f => f.OutputPath).Order());
    }

    [Theory]
    [InlineData(OutputFormat.Jpg)]
    [InlineData(OutputFormat.Png)]
    [InlineData(OutputFormat.Pdf)]
    [InlineData(OutputFormat.Webp)]
    public async Task Format_WritesAFileOfThatFormat(OutputFormat format)
    {
        var output = Assert.Single((await Run([Heic("a.heic")], format)).SuccessfulFiles).OutputPath;

        // The output keeps the base name with the format's extension, and its bytes match the
        // format's chart label, such as "PDF" for a PDF.
        Assert.Equal(Path.Combine(_root, "a" + format.GetExtension()), output);
        Assert.Equal(format.GetChartLabel(), Kind(output));
    }

    [Fact]
    public async Task MultiImageSource_WritesNumberedFiles_FirstIsTheOutput()
    {
        // Debian's HEIC writer keeps one image, so the two images come in a TIFF named .heic;
        // ImageMagick reads a file by its content.
        var source = Path.Combine(_root, "m.heic");
        // Two 8x8 frames, one red and one blue, written as a two-page TIFF.
        TestImages.Convert("-size", "8x8", "xc:red", "xc:blue", "tiff:" + source);

        var converted = Assert.Single((await Run([source])).SuccessfulFiles);

        // Each image gets a numbered file: the first, m-0.jpg, is OutputPath, the rest are
        // additional outputs, and all of them are announced, which makes two entries in _ready.
        Assert.Equal(Path.Combine(_root, "m-0.jpg"), converted.OutputPath);
        Assert.Equal([Path.Combine(_root, "m-1.jpg")], converted.AdditionalOutputPaths);
        Assert.Equal(2, _ready.Count);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public async Task Metadata_IsStrippedOrKept_AndTheSrgbProfileAttached(bool strip, bool srgb)
    {
        // The source carries an EXIF Make of "TestCam", so the output shows whether metadata
        // survived.
        var source = TestImages.HeicWithExif(Path.Combine(_root, "a.heic"), "TestCam");

        var result = await Run([source], strip: strip, srgb: srgb);

        using var image = new MagickImage(Assert.Single(result.SuccessfulFiles).OutputPath);
        // Stripping removes the EXIF Make, and keeping metadata carries "TestCam" across.
        Assert.Equal(strip ? null : "TestCam", image.GetExifProfile()?.GetValue(ExifTag.Make)?.Value);
        // An sRGB profile is attached exactly when srgb is set, checked through the profile's
        // description.
        Assert.Equal(srgb, image.GetColorProfile()?.Description?.Contains("sRGB") == true);
    }

    [Fact]
    public async Task SrgbConversion_StartsFromTheEmbeddedProfile_WhenMetadataIsStrippedToo()
    {
        // A green given in the wide-gamut Adobe RGB (1998) profile; Debian's HEIC reader drops
        // profiles, so the source is a JPEG named .heic.
        var source = Path.Combine(_root, "wide.heic");
        TestImages.Convert("-size", "16x16", "xc:rgb(40,180,60)", "-profile", "/usr/share/color/icc/ghostscript/a98.icc", "jpg:" + source);

        // Reads the centre pixel, at 8,8 of the 16x16 image, from the run's single output.
        IPixel<byte> Pixel(ConversionResult result)
        {
            using var image = new MagickImage(Assert.Single(result.SuccessfulFiles).OutputPath);
            return image.GetPixels().GetPixel(8, 8);
        }

        var converted = Pixel(await Run([source], srgb: true));
        var strippedToo = Pixel(await Run([source], strip: true, srgb: true));

        // A red channel under 20, far below the source's 40, shows the pixel was converted from
        // the embedded profile and not copied as it was.
        Assert.True(converted.GetChannel(0) < 20, $"red {converted.GetChannel(0)}");
        // Identical pixels show the embedded profile still drives the sRGB conversion when
        // metadata is stripped.
        Assert.Equal(converted.ToArray(), strippedToo.ToArray());
    }

    [Fact]
    public async Task Ocr_WritesTheTextBesideTheOutput()
    {
        var source = Path.Combine(_root, "t.heic");
        // Draws "HELLO" in 40-point black text on a white 240x80 image, so the OCR has known text
        // to find.
        TestImages.Convert("-size", "240x80", "xc:white", "-fill", "black", "-pointsize", "40", "-annotate", "+10+55", "HELLO", source);

        var output = Assert.Single((await Run([source], ocr: true)).SuccessfulFiles).OutputPath;

        // The recognised text goes into a file named after the output with ".txt" added.
        Assert.Contains("HELLO", File.ReadAllText(output + ".txt"));
    }

    [Fact]
    public async Task Cancelling_EndsTheRunWithOperationCanceled()
    {
        using var cts = new CancellationTokenSource();
        // Cancels the token at the first progress report, while the two-file run is still going.
        _onReport = cts.Cancel;

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run([Heic("a.heic"), Heic("b.heic")], ct: cts.Token));

        // The cancelled run leaves no JPG in the root.
        Assert.Empty(Directory.GetFiles(_root, "*.jpg"));
    }

    [Fact]
    public void LifetimeCount_AddsUp()
    {
        // The lifetime count lasts beyond one test, so only the change from this baseline is
        // checked: 2 + 3 adds 5.
        var before = ConversionLifetimeStats.GetSuccessfulFormatJobs();

        ConversionLifetimeStats.AddSuccessfulFormatJobs(2);
        ConversionLifetimeStats.AddSuccessfulFormatJobs(3);

        Assert.Equal(before + 5, ConversionLifetimeStats.GetSuccessfulFormatJobs());
    }
}
