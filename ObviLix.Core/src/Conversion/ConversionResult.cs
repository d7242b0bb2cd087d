namespace ObviLix.Core.Conversion;

/// <summary>
/// Outcome of one conversion run: every source lands in exactly one of the three lists.
/// </summary>
public class ConversionResult
{
    public List<ConvertedFile> SuccessfulFiles { get; } = new();
    public List<(HeicFileInfo Source, string OutputPath, string Error)> FailedFiles { get; } = new();
    public List<(HeicFileInfo Source, string Reason)> SkippedFiles { get; } = new();

    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
}

/// <summary>
/// One converted source. A multi-image source yields several files: the first is OutputPath,
/// the rest are AdditionalOutputPaths.
/// </summary>
public class ConvertedFile
{
    public required HeicFileInfo SourceFile { get; init; }
    public required string OutputPath { get; init; }
    public string OutputFileName => Path.GetFileName(OutputPath);
    public long OutputFileSize { get; init; }
    public IReadOnlyCollection<string> AdditionalOutputPaths { get; init; } = [];
}
