namespace ObviLix.Core.Licensing;

/// <summary>
/// Decides how many completed conversions count toward the trial after a run finishes.
/// Re-converting for output-type or size changes does not accumulate extra trial usage;
/// a successful run only commits its first conversion per file.
/// </summary>
public static class TrialPassAccounting
{
    /// <summary>Trial usage increment for one successful conversion run.</summary>
    /// <param name="isTrial">True when counting against the trial limit.</param>
    /// <param name="isFirstPass">True for the first completed conversion of those files.</param>
    /// <param name="successCount">Completed files in this run's first pass.</param>
    public static int FilesToRecord(bool isTrial, bool isFirstPass, int successCount)
    {
        // Only the first pass of a trial run counts; re-runs for other output types or sizes and
        // runs with no successes add nothing.
        if (!isTrial || !isFirstPass || successCount <= 0)
            return 0;

        return successCount;
    }
}
