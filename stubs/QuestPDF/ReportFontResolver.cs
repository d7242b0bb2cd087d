// Stand-in for the QuestPDF library: the font the report is drawn in. PDFsharp needs a font resolver;
// this one hands it Arial from the Windows fonts folder on Windows and DejaVu Sans elsewhere
// (Debian package fonts-dejavu-core).
using PdfSharp.Fonts;

namespace QuestPDF.Layout;

internal sealed class ReportFontResolver : IFontResolver
{
    public const string Family = "Report Sans";

    private static readonly Lazy<bool> Installed = new(() =>
    {
        GlobalFontSettings.FontResolver ??= new ReportFontResolver();
        return true;
    });

    public static void Install() => _ = Installed.Value;

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new((bold, italic) switch
        {
            (true, true) => "bolditalic",
            (true, false) => "bold",
            (false, true) => "italic",
            _ => "regular"
        });

    public byte[]? GetFont(string faceName)
    {
        var path = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName switch
            {
                "bolditalic" => "arialbi.ttf",
                "bold" => "arialbd.ttf",
                "italic" => "ariali.ttf",
                _ => "arial.ttf"
            })
            : Path.Combine("/usr/share/fonts/truetype/dejavu", faceName switch
            {
                "bolditalic" => "DejaVuSans-BoldOblique.ttf",
                "bold" => "DejaVuSans-Bold.ttf",
                "italic" => "DejaVuSans-Oblique.ttf",
                _ => "DejaVuSans.ttf"
            });
        if (!File.Exists(path))
            throw new FileNotFoundException($"Font for the PDF report not found: {path} (on Debian: apt-get install fonts-dejavu-core).", path);
        return File.ReadAllBytes(path);
    }
}
