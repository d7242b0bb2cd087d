namespace ObviLix.Core.Licensing;

/// <summary>
/// Software license activation state.
/// </summary>
public enum LicenseState
{
    /// <summary>Evaluation period still open.</summary>
    Trial,

    /// <summary>Valid license accepted.</summary>
    Licensed,

    /// <summary>Trial closed without a valid license.</summary>
    Expired,
}
