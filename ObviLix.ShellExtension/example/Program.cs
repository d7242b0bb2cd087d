// Does Explorer's part for a thumbnail (Windows only): ThumbnailExample <input.heic> <output.png> [size]
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ObviLix.ShellExtension;

var provider = new HeicThumbnailProvider();
provider.Initialize(SHCreateStreamOnFileW(args[0], 0 /* STGM_READ */), 0);
var size = args.Length > 2 ? uint.Parse(args[2]) : 256;
nint hbitmap = 0;
try
{
    provider.GetThumbnail(size, out hbitmap, out _);
}
catch (Exception e)
{
    // Explorer gets this failure as the call's HRESULT.
    Console.Error.WriteLine($"HRESULT 0x{e.HResult:X8}: {e.Message}");
}
if (hbitmap == 0)
{
    Console.Error.WriteLine("No thumbnail.");
    return 1;
}
using var image = Image.FromHbitmap(hbitmap);
image.Save(args[1], ImageFormat.Png);
Console.WriteLine($"{image.Width}x{image.Height} -> {args[1]}");
return 0;

[DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
static extern IStream SHCreateStreamOnFileW(string pszFile, uint grfMode);
