namespace ObviLix.App.Support;

/// <summary>A built support bundle: the zip to send, its report text, and the sample it names.</summary>
public sealed record SupportPackage(string ZipPath, string ReportText, string? SamplePath);
