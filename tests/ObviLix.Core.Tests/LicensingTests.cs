/*
 * Tests license key validation, the routing of Standard and Plus keys to the right manager, the
 * trial limit that stays used up across manager instances, and which conversions count against the
 * trial.
 */
using ObviLix.Core.Licensing;

namespace ObviLix.Core.Tests;

public class LicensingTests
{
    /// <summary>
    /// The cases run from a missing key through a malformed key, a wrong product code and a Plus
    /// prefix to a well-formed key that fails the final check; the lowercase prefix passes the
    /// product-code check.
    /// </summary>
    [Theory]
    [InlineData(null, "License key is required.")]
    [InlineData("  ", "License key is required.")]
    [InlineData("HEIC-AAAA-BBBB", "Invalid key format.")]
    [InlineData("HEIC-AAAA-BBBBB-CCCC", "Invalid key format.")]
    [InlineData("ABCD-AAAA-BBBB-CCCC", "Invalid product code.")]
    [InlineData("HEIP-AAAA-BBBB-CCCC", "This is a Plus (HEIP) key. Paste it under Plus.")]
    [InlineData("heic-aaaa-bbbb-0000", "Invalid license key.")]
    public void RejectsInvalidStandardKeys(string? key, string message)
    {
        var result = new LicenseValidator().Validate(key);
        Assert.False(result.IsValid);
        Assert.Equal(message, result.ErrorMessage);
    }

    [Fact]
    public void PlusRejectsAStandardKeyAndStoresNothing()
    {
        var plus = new PlusLicenseManager();
        // A Standard key given to the Plus manager fails with a message pointing to the other
        // place and leaves Plus unlicensed.
        var result = plus.Activate("HEIC-AAAA-BBBB-CCCC");
        Assert.False(result.Success);
        Assert.Equal("This is a Standard (HEIC) key. Paste it under Standard.", result.ErrorMessage);
        Assert.False(plus.IsLicensed);
        // The Standard manager rejects this same well-formed key too, since it fails the key
        // check.
        Assert.False(new LicenseManager().Activate("HEIC-AAAA-BBBB-CCCC").Success);
    }

    [Fact]
    public void TheTrialRunsOutAndStaysOutForANewManager()
    {
        var manager = new LicenseManager();
        var status = manager.GetStatus();
        // Used plus remaining equals the default limit, so the limit in effect is the default.
        Assert.Equal(LicenseManager.DefaultTrialFileLimit, status.TrialFilesUsed + status.TrialFilesRemaining);

        manager.RecordConversions(status.TrialFilesRemaining);
        // A new manager sees Expired, so the used trial count is kept outside the instance.
        var again = new LicenseManager();
        Assert.Equal(LicenseState.Expired, again.GetStatus().State);
        Assert.False(again.CanConvert());
        Assert.Equal(0, again.GetRemainingFiles());

        // Limits of 0 and 10001 are ignored and conversion stays blocked; default + 2 then leaves
        // exactly 2 files, since the default number is already used.
        again.ApplyRemoteTrialFileLimit(0);
        again.ApplyRemoteTrialFileLimit(10001);
        Assert.False(again.CanConvert());
        again.ApplyRemoteTrialFileLimit(LicenseManager.DefaultTrialFileLimit + 2);
        Assert.Equal(2, again.GetRemainingFiles());
    }

    /// <summary>
    /// Successes count only on a trial's first pass; any other case, or zero successes, records 0.
    /// </summary>
    [Theory]
    [InlineData(true, true, 3, 3)]
    [InlineData(false, true, 3, 0)]
    [InlineData(true, false, 3, 0)]
    [InlineData(true, true, 0, 0)]
    public void CountsOnlyTheFirstTrialPass(bool isTrial, bool isFirstPass, int successCount, int expected)
        => Assert.Equal(expected, TrialPassAccounting.FilesToRecord(isTrial, isFirstPass, successCount));
}
