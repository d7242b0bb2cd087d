using System;
using ImageMagick;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: HeicDecoder <input.heic> <output.bmp> [maxDim]");
            return 1;
        }
        string input = args[0];
        string output = args[1];
        // A missing or non-numeric third argument leaves the bounding size at 1200.
        int maxDim = (args.Length > 2 && int.TryParse(args[2], out int md)) ? md : 1200;
        try
        {
            using (var img = new MagickImage(input))
            {
                // Scales to fit within a maxDim square, keeping proportions: a 4000x3000 image
                // with maxDim 1200 becomes 1200x900.
                img.Resize(new MagickGeometry((uint)maxDim, (uint)maxDim) { IgnoreAspectRatio = false });
                img.Format = MagickFormat.Bmp;
                img.Write(output);
                return 0;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Exit code 2 marks any read, resize or write failure, distinct from usage error 1.
            return 2;
        }
    }
}
