/*
 * Starts the HeicDecoder executable from the test output folder as a separate process and checks
 * its exit codes and the BMP it writes. RunDecoder passes each argument on its own, drains
 * standard error, waits for the process and returns its exit code.
 */
using System.Diagnostics;

namespace ObviLix.Core.Tests;

/// <summary>The HeicDecoder program (002), run as the apphost that sits beside the tests.</summary>
public class DecoderProgramTests
{
    private static int RunDecoder(params string[] arguments)
    {
        // The apphost has an .exe suffix only on Windows.
        var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "HeicDecoder.exe" : "HeicDecoder");
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so a child that fills the
        // redirected pipe cannot block both processes.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    [Theory]
    [InlineData(400, 200, "100", 100, 50)]
    [InlineData(90, 180, "60", 30, 60)]
    [InlineData(1600, 800, "wide", 1200, 600)] // an unparsable maxDim means 1200
    public void WritesABmpThatFitsMaxDimKeepingTheAspect(int width, int height, string maxDim, int expectedWidth, int expectedHeight)
    {
        var folder = TestImages.TempFolder();
        var bmp = Path.Combine(folder, "out.bmp");
        Assert.Equal(0, RunDecoder(TestImages.Heic(Path.Combine(folder, "in.heic"), width, height), bmp, maxDim));
        var bytes = File.ReadAllBytes(bmp);
        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bytes, 0, 2));
        // In a BMP header the width is a 32-bit integer at offset 18 and the height at offset 22;
        // the height is negative for a top-down bitmap, hence Math.Abs.
        Assert.Equal(expectedWidth, BitConverter.ToInt32(bytes, 18));
        Assert.Equal(expectedHeight, Math.Abs(BitConverter.ToInt32(bytes, 22)));
    }

    [Fact]
    public void BadUsageExitsWith1AndAnUnreadableFileWith2()
    {
        var folder = TestImages.TempFolder();
        var fake = Path.Combine(folder, "fake.heic");
        File.WriteAllText(fake, "not an image");
        // No arguments, or an input with no output path, exits with 1; an unreadable or missing
        // input exits with 2 and leaves no BMP behind.
        Assert.Equal(1, RunDecoder());
        Assert.Equal(1, RunDecoder(fake));
        Assert.Equal(2, RunDecoder(fake, Path.Combine(folder, "out.bmp")));
        Assert.Equal(2, RunDecoder(Path.Combine(folder, "missing.heic"), Path.Combine(folder, "out.bmp")));
        Assert.False(File.Exists(Path.Combine(folder, "out.bmp")));
    }
}
