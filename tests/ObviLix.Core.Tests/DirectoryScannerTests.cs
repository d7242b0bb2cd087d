/*
 * Tests DirectoryScanner on a temp tree that has HEIC and HEIF files at three depths, files of
 * other types and a symbolic link from inside the root back to the root. Relative turns each
 * result into a forward-slash relative path in ordinal order, so the comparisons read the same on
 * Windows and Linux. The async scan reports through SyncProgress, so its reports can be counted as
 * soon as the scan returns.
 */
using ObviLix.Core.Conversion;

namespace ObviLix.Core.Tests;

public class DirectoryScannerTests
{
    /// <summary>root/{a.heic, b.heif, notes.txt, photo.jpg}, root/sub/{c.heic, deep/d.heif}, and root/loop → root.</summary>
    private static string Tree()
    {
        var root = TestImages.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
        foreach (var file in new[] { "a.heic", "b.heif", "notes.txt", "photo.jpg", "sub/c.heic", "sub/deep/d.heif" })
            File.WriteAllText(Path.Combine(root, file), "x");
        // The link points back to the root, so a scanner that followed links would list files
        // again or never finish.
        Directory.CreateSymbolicLink(Path.Combine(root, "loop"), root);
        return root;
    }

    private static string[] Relative(IEnumerable<HeicFileInfo> files)
        => files.Select(f => f.RelativePath.Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task FindsHeicFilesInTheTreeWithoutFollowingLinks()
    {
        var root = Tree();
        var scanner = new DirectoryScanner();
        string[] all = ["a.heic", "b.heif", "sub/c.heic", "sub/deep/d.heif"];
        // The recursive scan finds all four HEIC and HEIF files, the non-recursive and flat scans
        // only the two at the top, and .txt and .jpg never appear.
        Assert.Equal(all, Relative(scanner.ScanDirectory(root)));
        Assert.Equal(["a.heic", "b.heif"], Relative(scanner.ScanDirectory(root, recursive: false)));
        Assert.Equal(["a.heic", "b.heif"], Relative(scanner.ScanDirectoryFlat(root)));

        var reports = new List<ScanProgress>();
        var found = await scanner.ScanDirectoryAsync(root, true, new SyncProgress(reports.Add));
        Assert.Equal(all, Relative(found));
        // One report per directory visited: the root, sub and sub/deep, with the link not counted,
        // so the last report shows 3.
        Assert.Equal(3, reports.Count);
        Assert.Equal(3, reports[^1].DirectoriesScanned);

        // A missing directory gives an empty result from both scans.
        Assert.Empty(scanner.ScanDirectory(Path.Combine(root, "missing")));
        Assert.Empty(await scanner.ScanDirectoryAsync(Path.Combine(root, "missing"), true));
    }

    [Theory]
    [InlineData("sub/c.heic", true)]
    [InlineData("notes.txt", false)]
    [InlineData("gone.heic", false)]
    public void GetsTheInfoOfOneFile(string file, bool found)
    {
        var root = Tree();
        var info = new DirectoryScanner().GetFileInfo(Path.Combine(root, file), root);
        Assert.Equal(found, info is not null);
        if (info is not null)
            Assert.Equal((file.Replace('/', Path.DirectorySeparatorChar), "c.heic", 1L), (info.RelativePath, info.FileName, info.FileSize));
    }

    [Theory]
    [InlineData("IMG_1.HEIC", true)]
    [InlineData("y.heics", false)]
    public void RecognisesHeicExtensions(string path, bool expected)
        => Assert.Equal(expected, DirectoryScanner.IsHeicFile(path));

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, so the list is complete when the scan returns.</summary>
    private sealed class SyncProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
