using ObviLix.Core.Conversion;

namespace ObviLix.App.Views;

/// <summary>
/// Holds the first-run wizard's choices; lists are fixed instances that callers fill rather than
/// replace.
/// </summary>
internal sealed class OnboardingAnswers
{
    public List<string> Files { get; } = [];
    public List<string> Folders { get; } = [];
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>
    /// Starts with Jpg, the app's default format, so an untouched wizard still carries one format.
    /// </summary>
    public List<OutputFormat> Formats { get; } = [OutputFormat.Jpg];
    public OutputMode OutputMode { get; set; }
    public string? OutputDirectory { get; set; }
    public bool StartConversion { get; set; }
}
