/*
 * Tests ParallelProgressTracker: counting files and format jobs, status and chart totals, the rate
 * and ETA text, and elapsed-time formatting. Each file counts formatsPerFile jobs, and jobs may be
 * reported before their file completes, with jobsAlreadyReported stopping them from counting
 * twice.
 */
using ObviLix.Core.Conversion;
using ObviLix.Core.Localization;

namespace ObviLix.Core.Tests;

public class ProgressTrackerTests
{
    [Fact]
    public void CountsFilesAndFormatJobs()
    {
        // 3 files with 2 formats each make 6 jobs.
        var tracker = new ParallelProgressTracker(totalFiles: 3, threadCount: 2, formatsPerFile: 2);
        tracker.StartFile(0, "/photos/a.heic");
        var progress = tracker.GetProgress();
        Assert.Equal(WorkerThreadState.Converting, progress.ThreadStatuses[0].State);
        Assert.Equal(Strings.Format("activity.convertingFile", "HEIC", "a.heic"), progress.ActivityMessage);

        // a.heic reports its 2 jobs first, so completing it with jobsAlreadyReported adds none;
        // failed b.heic adds 2 failed jobs, giving 4 of 6, which truncates to 66%.
        tracker.CompleteJobs(2, ConversionProgressOutcome.Success);
        tracker.CompleteFile(0, "/photos/a.heic", 100, ConversionProgressOutcome.Success, jobsAlreadyReported: true);
        tracker.CompleteFile(1, "/photos/b.heic", 100, ConversionProgressOutcome.Failed);
        progress = tracker.GetProgress();
        Assert.Equal((2, 4, 6, 66), (progress.CompletedCount, progress.CompletedJobs, progress.TotalJobs, progress.PercentComplete));
        Assert.StartsWith("4 of 6 file conversions (66%)", progress.StatusMessage);
        Assert.Equal(WorkerThreadState.Idle, progress.ThreadStatuses[0].State);
        Assert.Equal((1, 1, 2, 2), (progress.Charts.SuccessCount, progress.Charts.FailCount, progress.Charts.SuccessJobs, progress.Charts.FailJobs));

        // The skipped c.heic adds 2 skip jobs and reaches the total of 6, so the extra 5 jobs that
        // follow are not counted.
        tracker.CompleteFile(0, "/photos/c.heic", 100, ConversionProgressOutcome.Skipped);
        tracker.CompleteJobs(5, ConversionProgressOutcome.Success); // past the total: dropped
        progress = tracker.GetProgress();
        Assert.Equal((3, 6, 100), (progress.CompletedCount, progress.CompletedJobs, progress.PercentComplete));
        Assert.Equal((2, 2, 2), (progress.Charts.SuccessJobs, progress.Charts.FailJobs, progress.Charts.SkipJobs));
    }

    [Theory]
    [InlineData(0, 10, 0, 0, 5, "")]
    [InlineData(1, 10, 0, 0, 0.5, "")]
    [InlineData(10, 10, 0, 0, 5, "2.0/s · ETA 0s")]
    [InlineData(2, 10, 0, 0, 4, "30.0/min · ETA 16s")]       // from the file rate
    [InlineData(2, 10, 300, 1000, 3, "40.0/min · ETA 7s")]   // from the byte rate when sizes are known
    [InlineData(2, 10, 1000, 1000, 4, "30.0/min · ETA 16s")] // no bytes left but files left: the file rate
    [InlineData(3, 100, 0, 0, 3, "1.0/s · ETA 2m")]
    [InlineData(1, 1000, 0, 0, 10, "6.0/min · ETA 2.8h")]
    public void EstimatesRateAndEta(int completed, int total, long completedBytes, long totalBytes, double seconds, string expected)
        => Assert.Equal(expected, ParallelProgressTracker.BuildRateEta(completed, total, completedBytes, totalBytes, TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData(42, "42s")]
    [InlineData(125, "2:05")]
    [InlineData(3725, "1:02:05")]
    public void FormatsElapsedTime(double seconds, string expected)
        => Assert.Equal(expected, ParallelProgressTracker.FormatElapsed(seconds));
}
