namespace ObviLix.Core.Conversion;

/// <summary>
/// Outcome for one source file when it leaves active processing.
/// </summary>
public enum ConversionProgressOutcome
{
    Success,
    Failed,
    Skipped,
}

/// <summary>
/// State of one conversion worker, from waiting through finished work.
/// </summary>
public enum WorkerThreadState
{
    Idle,
    Converting,
    Completed,
}
