using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using ObviLix.Core.Conversion;

namespace ObviLix.Core.Services;

/// <summary>
/// Converts HEIC files through the ImageMagick program, one process per output and several files
/// at once, reporting through a <see cref="ParallelProgressTracker"/>.
/// </summary>
public class ConversionService : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose, which ends any run still going.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();
    private string? _magickPath;

    /// <summary>Called with each file written and <see cref="LibraryIndexPreferredRoot"/>.</summary>
    public Action<string, string?>? OnConvertedOutputReady { get; set; }

    public string? LibraryIndexPreferredRoot { get; set; }

    /// <summary>Output file name without extension, as <see cref="Conversion.NamingPattern.Apply"/> reads it.</summary>
    public string NamingPattern { get; set; } = "{name}";

    /// <summary>False when no ImageMagick program is found.</summary>
    public Task<bool> InitializeAsync()
    {
        _magickPath = FindMagickPath();
        return Task.FromResult(_magickPath != null);
    }

    /// <summary>
    /// The first existing ImageMagick program: a bundled copy beside the app or in a parent folder,
    /// then PATH. The program is magick.exe on Windows and magick elsewhere.
    /// </summary>
    public static string? FindMagickPath()
    {
        foreach (var candidate in EnumerateMagickCandidates(OperatingSystem.IsWindows() ? "magick.exe" : "magick"))
        {
            try
            {
                // Returns the first existing candidate, so bundled copies beat parent folders,
                // which beat PATH.
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
            catch
            {
                // Candidate path is not usable (ex: invalid characters); skip and keep probing.
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateMagickCandidates(string exe)
    {
        var baseDir = AppContext.BaseDirectory;

        yield return Path.Combine(baseDir, "ImageMagick", "x64", exe);
        yield return Path.Combine(baseDir, "ImageMagick", "x86", exe);

        DirectoryInfo? dir = null;
        try
        {
            dir = new DirectoryInfo(baseDir);
        }
        catch
        {
            dir = null;
        }

        // Walks the base directory and up to seven parents, stopping early at the root.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            yield return Path.Combine(dir.FullName, "ImageMagick", "x64", exe);
            yield return Path.Combine(dir.FullName, "Assets", "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", exe);
            yield return Path.Combine(dir.FullName, "ObviLix", "Assets", "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", exe);
        }

        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Blank PATH entries such as a trailing separator are skipped.
        foreach (var part in pathEnv.Split(Path.PathSeparator))
        {
            if (!string.IsNullOrWhiteSpace(part))
                yield return Path.Combine(part, exe);
        }
    }

    /// <summary>
    /// Converts every file to <paramref name="format"/>. Alongside and Replace write beside the
    /// source (Replace then deletes it); Mirror writes under <paramref name="outputDir"/>, keeping
    /// the folders below <paramref name="rootPath"/> when <paramref name="keepStructure"/>.
    /// </summary>
    public async Task<ConversionResult> ConvertParallelAsync(
        List<HeicFileInfo> files,
        OutputFormat format,
        OutputMode mode,
        string? outputDir,
        string rootPath,
        bool keepStructure,
        ConflictResolution conflict,
        IProgress<ParallelConversionProgress> progress,
        CancellationToken ct,
        bool stripMetadata,
        bool enableOcr,
        bool convertToSrgb)
    {
        var magickPath = _magickPath ?? throw new InvalidOperationException("ImageMagick was not found.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        var token = linked.Token;
        token.ThrowIfCancellationRequested();

        Conversion.NamingPattern.ResetCounter();
        var result = new ConversionResult();
        var extension = format.GetExtension();
        var label = format.GetChartLabel();
        var srgbIccPath = convertToSrgb ? MagickConvertArgsBuilder.ResolveSrgbIccPath(magickPath) : null;
        var threads = Math.Clamp(files.Count, 1, Environment.ProcessorCount);
        var tracker = new ParallelProgressTracker(files.Count, threads, files.Sum(f => f.FileSize));
        tracker.SetOutputFormats([label]);
        foreach (var file in files)
            tracker.RegisterExpected(file.FullPath, file.FileSize);

        // Destinations are chosen one by one before any work starts, so {counter} follows the list
        // order and two sources of this run never claim the same name unless Overwrite allows it.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var work = new ConcurrentQueue<(HeicFileInfo File, string Output)>();
        foreach (var file in files)
        {
            var folder = mode != OutputMode.MirrorStructure ? file.Directory
                : keepStructure ? Path.Combine(outputDir!, Path.GetDirectoryName(Path.GetRelativePath(rootPath, file.FullPath)) ?? "")
                : outputDir!;
            var name = Conversion.NamingPattern.Apply(file, NamingPattern);
            var output = Path.Combine(folder, name + extension);
            if (conflict != ConflictResolution.Overwrite && (File.Exists(output) || claimed.Contains(output)))
            {
                if (conflict == ConflictResolution.Skip)
                {
                    result.SkippedFiles.Add((file, $"{Path.GetFileName(output)} already exists."));
                    tracker.CompleteFile(-1, file.FullPath, file.FileSize, ConversionProgressOutcome.Skipped);
                    continue;
                }

                // AutoRename: "name (1).jpg", "name (2).jpg"… up to the first free name.
                for (var n = 1; File.Exists(output) || claimed.Contains(output); n++)
                    output = Path.Combine(folder, $"{name} ({n}){extension}");
            }

            claimed.Add(output);
            work.Enqueue((file, output));
        }

        progress.Report(tracker.GetProgress());

        // Each worker takes the next file until none is left; its index is its slot in the tracker.
        var workers = Enumerable.Range(0, threads).Select(thread => Task.Run(async () =>
        {
            while (work.TryDequeue(out var item))
            {
                token.ThrowIfCancellationRequested();
                tracker.StartFile(thread, item.File.FullPath);
                progress.Report(tracker.GetProgress());
                var outcome = await ConvertFileAsync(item.File, item.Output);
                tracker.CompleteFile(thread, item.File.FullPath, item.File.FileSize, outcome);
                progress.Report(tracker.GetProgress());
            }
        }, token));
        await Task.WhenAll(workers);

        tracker.MarkAllCompleted();
        progress.Report(tracker.GetProgress());
        return result;

        async Task<ConversionProgressOutcome> ConvertFileAsync(HeicFileInfo file, string output)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                var (exitCode, error) = await RunAsync(
                    new ProcessStartInfo(magickPath, MagickConvertArgsBuilder.Build(file.FullPath, output, stripMetadata, convertToSrgb, srgbIccPath)),
                    token);
                // A source holding several images is written as name-0, name-1… instead of name.
                var outputs = File.Exists(output) ? [output] : NumberedOutputs(output);
                if (exitCode != 0 || outputs.Count == 0)
                {
                    error = error.Length > 0 ? error : $"ImageMagick exited with code {exitCode} and wrote no output.";
                    lock (result) result.FailedFiles.Add((file, output, error));
                    return ConversionProgressOutcome.Failed;
                }

                foreach (var path in outputs)
                {
                    if (enableOcr)
                        await RunOcrAsync(path, token);
                    tracker.RecordFormatOutputBytes(label, new FileInfo(path).Length, path);
                    OnConvertedOutputReady?.Invoke(path, LibraryIndexPreferredRoot);
                }

                if (mode == OutputMode.InPlaceReplace)
                    File.Delete(file.FullPath);

                lock (result)
                {
                    result.SuccessfulFiles.Add(new ConvertedFile
                    {
                        SourceFile = file,
                        OutputPath = outputs[0],
                        OutputFileSize = new FileInfo(outputs[0]).Length,
                        AdditionalOutputPaths = outputs.Skip(1).ToList(),
                    });
                }

                return ConversionProgressOutcome.Success;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lock (result) result.FailedFiles.Add((file, output, ex.Message));
                return ConversionProgressOutcome.Failed;
            }
        }
    }

    /// <summary>The files ImageMagick names "name-0.ext", "name-1.ext"… for "name.ext", in order.</summary>
    private static List<string> NumberedOutputs(string output)
    {
        var stem = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output));
        var outputs = new List<string>();
        for (var i = 0; File.Exists($"{stem}-{i}{Path.GetExtension(output)}"); i++)
            outputs.Add($"{stem}-{i}{Path.GetExtension(output)}");
        return outputs;
    }

    /// <summary>
    /// Writes the text tesseract recognises in the image to "image.txt" beside it; without
    /// tesseract nothing is written and the conversion goes on.
    /// </summary>
    private static async Task RunOcrAsync(string imagePath, CancellationToken ct)
    {
        try
        {
            await RunAsync(new ProcessStartInfo("tesseract") { ArgumentList = { imagePath, imagePath } }, ct);
        }
        catch (Win32Exception)
        {
            // tesseract is not installed.
        }
    }

    /// <summary>
    /// Runs a program to its end, returning its exit code and what it wrote to stderr. On
    /// cancellation the program is killed, and waited for, before the exception goes on.
    /// </summary>
    internal static async Task<(int ExitCode, string Error)> RunAsync(ProcessStartInfo start, CancellationToken ct)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            throw;
        }

        return (process.ExitCode, (await error).Trim());
    }

    public void Dispose() => _disposed.Cancel();
}
