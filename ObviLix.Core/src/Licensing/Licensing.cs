/*
 * Decides whether the app may run licensed and how much trial use is left. A key is normalized and
 * split into four hyphen-separated groups of four characters; it is accepted when the first group
 * matches the product prefix and the last group equals a base-36 rolling hash of the first three.
 * Each manager re-reads and re-validates its stored registry key on every query instead of caching
 * a verdict. LicenseManager falls back to trial counting through TrialData when no valid key is
 * stored. HardwareFingerprint hashes whatever machine identifiers it can read into one cached hex
 * string.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObviLix.Core.Licensing;

/// <summary>
/// License management for the Explorer Preview product (product prefix <c>EXPR</c>).
/// Stores the license in its own per-machine registry key (HKLM, shared across all users)
/// and does not implement trial/conversion-counting logic.
/// </summary>
public class ExplorerPreviewLicenseManager
{
    /// <summary>
    /// Lives under HKLM, so writing it needs rights to the machine hive; without them CreateSubKey
    /// throws.
    /// </summary>
    public const string RegistryKeyPath = @"SOFTWARE\ObviLix\ExplorerPreview";
    public const string LicenseValueName = "LicenseKey";

    /// <summary>
    /// The validator holds only constants, so one instance serves every call.
    /// </summary>
    private readonly ExplorerPreviewLicenseValidator _validator = new();

    /// <summary>
    /// Whether a valid license key is stored.
    /// </summary>
    public bool IsLicensed()
    {
        // A key edited in the registry into an invalid one counts as unlicensed at once, because
        // nothing is cached; null or empty short-circuits before validation.
        var storedKey = GetStoredLicenseKey();
        return !string.IsNullOrEmpty(storedKey) && _validator.Validate(storedKey).IsValid;
    }

    /// <summary>
    /// Activates a license key if valid.
    /// </summary>
    public LicenseActivationResult Activate(string? licenseKey)
    {
        // What gets stored is the normalized form, so input typed in lowercase with spaces is
        // saved uppercase and without spaces.
        var result = _validator.Validate(licenseKey);

        if (!result.IsValid)
        {
            return new LicenseActivationResult
            {
                Success = false,
                ErrorMessage = result.ErrorMessage
            };
        }

        // NormalizedKey is non-null here because only LicenseValidationResult.Valid sets IsValid.
        // Activate does not catch registry exceptions, so a failed write escapes to its caller
        // instead of becoming a failed result.
        StoreLicenseKey(result.NormalizedKey!);

        return new LicenseActivationResult
        {
            Success = true,
            LicenseKey = result.NormalizedKey
        };
    }

    public string? GetStoredLicenseKey()
    {
        try
        {
            // Any registry error, including missing rights, becomes null, which IsLicensed reads
            // as unlicensed.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // A value of a non-string registry type gives null through the as cast.
            return key?.GetValue(LicenseValueName) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the key to the per-machine registry; registry errors are left to the caller.
    /// </summary>
    public void StoreLicenseKey(string licenseKey)
    {
        // CreateSubKey opens the key when it exists and creates it otherwise; SetValue overwrites
        // any earlier key.
        using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
        key.SetValue(LicenseValueName, licenseKey);
    }
}

/// <summary>
/// Validates Explorer Preview license keys (product prefix <c>EXPR</c>).
/// </summary>
public class ExplorerPreviewLicenseValidator
{
    private const string ProductPrefix = "EXPR";
    private const string Base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Builds uppercase base-36 digits, most significant first, from the magnitude. Example: 71 =
    /// 1*36 + 35 gives "1Z"; -71 also gives "1Z" because the sign is dropped.
    /// </summary>
    private static string ToBase36(int value)
    {
        if (value == 0) return "0";
        var result = "";
        value = System.Math.Abs(value);
        while (value > 0)
        {
            result = Base36Chars[value % 36] + result;
            value /= 36;
        }
        return result;
    }

    public LicenseValidationResult Validate(string? licenseKey)
    {
        // IsNullOrWhiteSpace already covers null; the second test lets the compiler treat
        // licenseKey as non-null below.
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey is null)
            return LicenseValidationResult.Invalid("License key is required.");

        // Comparison becomes case-insensitive and ignores spaces; tabs or other inner whitespace
        // stay in and then fail the length checks.
        var normalized = licenseKey.Trim().ToUpperInvariant().Replace(" ", "");
        var parts = normalized.Split('-');

        // Exactly three hyphens are required; a trailing hyphen gives a fifth, empty part and
        // fails here.
        if (parts.Length != 4)
            return LicenseValidationResult.Invalid("Invalid key format.");

        // The prefix is checked before group lengths, so a wrong product code reports the product
        // error even when the groups are malformed too.
        if (parts[0] != ProductPrefix)
            return LicenseValidationResult.Invalid("Invalid product code.");

        // Every group, prefix and checksum included, must be four characters; which characters
        // they are is not checked at this step.
        foreach (var part in parts)
        {
            if (part.Length != 4)
                return LicenseValidationResult.Invalid("Invalid key format.");
        }

        // The prefix feeds the checksum, so identical middle groups yield different check groups
        // under different prefixes.
        var expectedChecksum = GenerateChecksum(parts[0], parts[1], parts[2]);
        if (parts[3] != expectedChecksum)
            return LicenseValidationResult.Invalid("Invalid license key.");

        return LicenseValidationResult.Valid(normalized);
    }

    /// <summary>
    /// Rolling hash over the twelve characters: (hash &lt;&lt; 5) - hash equals 31*hash, so each
    /// step is hash*31 + character code, with int overflow wrapping unless the build enables
    /// checked arithmetic.
    /// </summary>
    private static string GenerateChecksum(string p1, string p2, string p3)
    {
        var combined = p1 + p2 + p3;
        var hash = 0;
        for (var i = 0; i < combined.Length; i++)
        {
            hash = (((hash << 5) - hash) + combined[i]) | 0;
        }
        // Pads to at least four characters and then keeps the first four, so "1Z" becomes "001Z"
        // and a six-digit result keeps only its leading four digits.
        return ToBase36(hash).PadLeft(4, '0').Substring(0, 4);
    }
}

/// <summary>
/// Generates a stable, hardware-bound machine fingerprint for license activation.
/// Collects CPU ID, the C: volume serial, Windows product ID, and Windows MachineGuid,
/// then SHA-256s them into a single hash. Falls back gracefully when WMI or registry
/// sources are unavailable.
/// </summary>
public static class HardwareFingerprint
{
    /// <summary>
    /// Set by the first Generate call; every later call in the process returns it without reading
    /// hardware again.
    /// </summary>
    private static string? _cachedFingerprint;

    public static string Generate()
    {
        if (_cachedFingerprint is not null) return _cachedFingerprint;

        // Components go in a fixed order with type prefixes, so the hash depends on which sources
        // succeeded; a source that fails on one run but not another changes the fingerprint.
        var components = new List<string>();

        // CPU ID via WMI
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            // Only the first processor reporting a non-empty ProcessorId is used.
            foreach (ManagementObject mo in searcher.Get())
            {
                var id = mo["ProcessorId"]?.ToString();
                if (!string.IsNullOrEmpty(id))
                {
                    components.Add("CPU:" + id);
                    break;
                }
            }
        }
        catch { }

        // Volume serial number of drive C: via WMI
        try
        {
            // The volume serial is assigned when the volume is formatted, so reformatting C:
            // changes this component.
            using var searcher = new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'");
            foreach (ManagementObject mo in searcher.Get())
            {
                var serial = mo["VolumeSerialNumber"]?.ToString();
                if (!string.IsNullOrEmpty(serial))
                {
                    components.Add("DISK:" + serial);
                    break;
                }
            }
        }
        catch { }

        // Windows Product ID via registry
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
            {
                // The as cast drops a value stored with a non-string registry type.
                var productId = key.GetValue("ProductId") as string;
                if (!string.IsNullOrEmpty(productId))
                {
                    components.Add("WIN:" + productId);
                }
            }
        }
        catch { }

        // Windows MachineGuid via registry (unique per Windows install)
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key is not null)
            {
                var machineGuid = key.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(machineGuid))
                {
                    components.Add("GUID:" + machineGuid);
                }
            }
        }
        catch { }

        // Used only when all four sources failed; it includes the user name, so different users on
        // one machine then get different fingerprints.
        if (components.Count == 0)
        {
            components.Add("FALLBACK:" + Environment.MachineName + ":" + Environment.UserName);
        }

        // Example: with only CPU and GUID readable the hashed text is "CPU:…|GUID:…", with no DISK
        // or WIN entry.
        var combined = string.Join("|", components);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
        // Produces 64 uppercase hex characters from the 32-byte SHA-256 digest.
        _cachedFingerprint = Convert.ToHexString(hash);
        return _cachedFingerprint;
    }
}

/// <summary>
/// Machine-locked license management using Windows Registry storage.
/// </summary>
public class LicenseManager
{
    /// <summary>
    /// Read, written and deleted under HKCU below, so each Windows user keeps a separate key,
    /// unlike the HKLM path of the Explorer Preview manager.
    /// </summary>
    private const string RegistryKeyPath = @"SOFTWARE\ObviLix";
    private const string LicenseValueName = "LicenseKey";
    public const int DefaultTrialFileLimit = 10;

    private readonly LicenseValidator _validator;
    /// <summary>
    /// Guards creation and updates of _trialData; RecordConversions holds it while GetTrialData
    /// takes it again, which Monitor allows on the same thread.
    /// </summary>
    private readonly object _trialDataLock = new();
    private TrialData? _trialData;
    /// <summary>
    /// Null until ApplyRemoteTrialFileLimit accepts a value, which makes TrialFileLimit fall back
    /// to the default.
    /// </summary>
    private int? _remoteTrialFileLimit;

    /// <summary>
    /// Current trial file limit (server-controlled, default 10).
    /// </summary>
    public int TrialFileLimit => _remoteTrialFileLimit ?? DefaultTrialFileLimit;

    /// <summary>
    /// Apply a server-provided trial limit. Ignored for values outside [1, 10000].
    /// </summary>
    public void ApplyRemoteTrialFileLimit(int limit)
    {
        // An out-of-range value keeps the previously applied limit rather than restoring the
        // default; 0 after an earlier 25 leaves 25.
        if (limit >= 1 && limit <= 10000)
        {
            _remoteTrialFileLimit = limit;
        }
    }

    /// <summary>
    /// Creates a new LicenseManager for the Standard product.
    /// </summary>
    public LicenseManager()
    {
        // The parameterless validator checks for the HEIC prefix.
        _validator = new LicenseValidator();
    }

    /// <summary>
    /// Gets the current license status including trial information.
    /// </summary>
    public LicenseStatus GetStatus()
    {
        // A stored key that fails validation is passed over silently and the trial branch decides
        // the state.
        var storedKey = GetStoredLicenseKey();
        if (!string.IsNullOrEmpty(storedKey))
        {
            var result = _validator.Validate(storedKey);
            if (result.IsValid)
            {
                return new LicenseStatus
                {
                    State = LicenseState.Licensed,
                    LicenseKey = result.NormalizedKey
                };
            }
        }

        // The first call creates or loads the trial record and saves it.
        var trialData = GetTrialData();
        // Example: a limit of 10 with 12 files converted gives -2, reported as Expired with 0
        // remaining; lowering the server limit can expire a trial that was active.
        var filesRemaining = TrialFileLimit - trialData.FilesConverted;

        if (filesRemaining <= 0)
        {
            return new LicenseStatus
            {
                State = LicenseState.Expired,
                TrialFilesUsed = trialData.FilesConverted,
                TrialFilesRemaining = 0,
                TrialStartDate = trialData.TrialStartDate
            };
        }

        return new LicenseStatus
        {
            State = LicenseState.Trial,
            TrialFilesUsed = trialData.FilesConverted,
            TrialFilesRemaining = filesRemaining,
            TrialStartDate = trialData.TrialStartDate
        };
    }

    /// <summary>
    /// Records file conversions when in trial mode.
    /// </summary>
    public void RecordConversions(int fileCount)
    {
        // Nothing is counted while a valid key is stored, so licensed conversions never reduce the
        // trial.
        var storedKey = GetStoredLicenseKey();
        if (!string.IsNullOrEmpty(storedKey))
        {
            var result = _validator.Validate(storedKey);
            if (result.IsValid) return;
        }

        lock (_trialDataLock)
        {
            var trialData = GetTrialData();
            trialData.IncrementFileCount(fileCount);
            _trialData = trialData;
        }
    }

    /// <summary>
    /// Checks whether conversion is allowed.
    /// </summary>
    public bool CanConvert()
    {
        var status = GetStatus();
        return status.State == LicenseState.Licensed ||
               (status.State == LicenseState.Trial && status.TrialFilesRemaining > 0);
    }

    /// <summary>
    /// Gets the number of files remaining in trial (-1 if licensed).
    /// </summary>
    public int GetRemainingFiles()
    {
        var status = GetStatus();
        // -1 stands for unlimited; Expired yields 0 because GetStatus clamps it.
        return status.State == LicenseState.Licensed ? -1 : status.TrialFilesRemaining;
    }

    /// <summary>
    /// Activates a license key if valid.
    /// </summary>
    public LicenseActivationResult Activate(string? licenseKey)
    {
        // StoreLicenseKey swallows registry errors, so Success here reflects validation only, not
        // whether the key was written.
        var result = _validator.Validate(licenseKey);

        if (!result.IsValid)
        {
            return new LicenseActivationResult
            {
                Success = false,
                ErrorMessage = result.ErrorMessage
            };
        }

        StoreLicenseKey(result.NormalizedKey!);

        return new LicenseActivationResult
        {
            Success = true,
            LicenseKey = result.NormalizedKey
        };
    }

    /// <summary>
    /// Deactivates (removes) the stored license key from the registry.
    /// The trial data is left intact to prevent abuse via activate/deactivate cycling.
    /// </summary>
    public void Deactivate()
    {
        try
        {
            // A missing key or value leaves nothing to do and raises no error.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true);
            key?.DeleteValue(LicenseValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Silently ignore registry errors
        }
    }

    private TrialData GetTrialData()
    {
        lock (_trialDataLock)
        {
            if (_trialData is null)
            {
                // Loaded once per manager and saved immediately after loading or creating; later
                // calls return the same instance.
                _trialData = TrialData.Load() ?? TrialData.CreateNew();
                _trialData.Save();
            }
            return _trialData;
        }
    }

    private string? GetStoredLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            return key?.GetValue(LicenseValueName) as string;
        }
        catch
        {
            return null;
        }
    }

    private void StoreLicenseKey(string licenseKey)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            key.SetValue(LicenseValueName, licenseKey);
        }
        catch
        {
            // Silently ignore registry errors
        }
    }
}

/// <summary>
/// Represents the current state of the license.
/// </summary>
public class LicenseStatus
{
    public LicenseState State { get; init; }
    public string? LicenseKey { get; init; }
    public int TrialFilesUsed { get; init; }
    public int TrialFilesRemaining { get; init; }
    public DateTime? TrialStartDate { get; init; }

    /// <summary>
    /// False for Expired and for any other state.
    /// </summary>
    public bool IsActive => State == LicenseState.Licensed || State == LicenseState.Trial;
}

/// <summary>
/// Result of a license activation attempt.
/// </summary>
public class LicenseActivationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? LicenseKey { get; init; }
}

/// <summary>
/// Validates license keys using a simple hash algorithm.
/// </summary>
public class LicenseValidator
{
    private const string ValidChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string Base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public const string StandardPrefix = "HEIC";
    public const string PlusPrefix = "HEIP";
    private readonly string _productPrefix;

    public LicenseValidator() : this(StandardPrefix)
    {
    }

    public LicenseValidator(string productPrefix)
    {
        // A blank prefix means HEIC; others are trimmed and uppercased to match normalized keys,
        // and a prefix not exactly four characters lets no key pass the group-length check.
        _productPrefix = string.IsNullOrWhiteSpace(productPrefix)
            ? StandardPrefix
            : productPrefix.Trim().ToUpperInvariant();
    }

    private static string ToBase36(int value)
    {
        if (value == 0) return "0";
        var result = "";
        value = System.Math.Abs(value);
        while (value > 0)
        {
            result = Base36Chars[value % 36] + result;
            value /= 36;
        }
        return result;
    }

    /// <summary>
    /// Same pipeline as the Explorer Preview validator, except the prefix is configurable and a key
    /// for the sibling product gets a specific message.
    /// </summary>
    public LicenseValidationResult Validate(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey is null)
        {
            return LicenseValidationResult.Invalid("License key is required.");
        }

        var normalized = licenseKey.Trim().ToUpperInvariant().Replace(" ", "");
        var parts = normalized.Split('-');

        if (parts.Length != 4)
        {
            return LicenseValidationResult.Invalid("Invalid key format.");
        }

        if (parts[0] != _productPrefix)
        {
            return LicenseValidationResult.Invalid(WrongPrefixMessage(parts[0]));
        }

        foreach (var part in parts)
        {
            if (part.Length != 4)
            {
                return LicenseValidationResult.Invalid("Invalid key format.");
            }
        }

        var expectedChecksum = GenerateChecksum(parts[0], parts[1], parts[2]);
        if (parts[3] != expectedChecksum)
        {
            return LicenseValidationResult.Invalid("Invalid license key.");
        }

        return LicenseValidationResult.Valid(normalized);
    }

    /// <summary>
    /// Same hash as the Explorer Preview version; including the prefix means a HEIC key with HEIP
    /// swapped in fails the checksum.
    /// </summary>
    private string GenerateChecksum(string p1, string p2, string p3)
    {
        var combined = p1 + p2 + p3;
        var hash = 0;
        for (var i = 0; i < combined.Length; i++)
        {
            hash = (((hash << 5) - hash) + combined[i]) | 0;
        }
        return ToBase36(hash).PadLeft(4, '0').Substring(0, 4);
    }

    private string WrongPrefixMessage(string actualPrefix)
    {
        // Only a swap between HEIC and HEIP gets a tailored hint; any other prefix, including
        // EXPR, gets the generic message.
        if (actualPrefix == StandardPrefix && _productPrefix == PlusPrefix)
        {
            return "This is a Standard (HEIC) key. Paste it under Standard.";
        }
        if (actualPrefix == PlusPrefix && _productPrefix == StandardPrefix)
        {
            return "This is a Plus (HEIP) key. Paste it under Plus.";
        }
        return "Invalid product code.";
    }
}

/// <summary>
/// Result of a license validation attempt.
/// </summary>
public class LicenseValidationResult
{
    /// <summary>
    /// Private init leaves Valid and Invalid as the only way to build a result, so IsValid true
    /// always comes with a NormalizedKey and no ErrorMessage.
    /// </summary>
    public bool IsValid { get; private init; }
    public string? ErrorMessage { get; private init; }
    public string? NormalizedKey { get; private init; }

    public static LicenseValidationResult Valid(string normalizedKey) => new()
    {
        IsValid = true,
        NormalizedKey = normalizedKey
    };

    public static LicenseValidationResult Invalid(string message) => new()
    {
        IsValid = false,
        ErrorMessage = message
    };
}
