using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObviLix.Core.Conversion;

public static partial class ConversionActivityLabels
{
    private static readonly HashSet<string> HeicBrands = new(StringComparer.Ordinal)
    {
        "heic", "heix", "heim", "heis", "hevc", "hevx", "hevm", "hevs", "mif1", "msf1"
    };

    /// <summary>
    /// Reads the ISO-BMFF <c>ftyp</c> box at the start of the file and answers for the HEIC/HEIF
    /// brands; an AVIF file, which also names mif1, is not HEIC.
    /// </summary>
    private static bool SniffIsHeic(string path)
    {
        if (!File.Exists(path))
            return false;
        var header = new byte[64];
        int read;
        using (var stream = File.OpenRead(path))
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        if (read < 16 || Encoding.ASCII.GetString(header, 4, 4) != "ftyp")
            return false;
        var boxSize = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
        var end = Math.Min(read, boxSize);
        var brands = new List<string> { Encoding.ASCII.GetString(header, 8, 4) };
        for (var offset = 16; offset + 4 <= end; offset += 4)
            brands.Add(Encoding.ASCII.GetString(header, offset, 4));
        return !brands.Contains("avif") && brands.Exists(HeicBrands.Contains);
    }
}
