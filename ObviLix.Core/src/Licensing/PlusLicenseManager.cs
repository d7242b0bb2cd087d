using System;
using Microsoft.Win32;

namespace ObviLix.Core.Licensing;

/// <summary>
/// Manages the Plus license key validation and storage.
/// </summary>
public sealed class PlusLicenseManager
{
    /// <summary>Default license prefix when none is supplied.</summary>
    public const string DefaultLicensePrefix = "HEIP";

    /// <summary>Default registry storage base name when none is supplied.</summary>
    public const string DefaultStorageBaseName = "ObviLix";

    private const string PlusLicenseValueName = "PlusLicenseKey";

    private readonly string _registryKeyPath;
    private readonly LicenseValidator _validator;

    /// <summary>
    /// Creates a license manager for a product identified by a registry storage
    /// base name and HMAC license prefix. Additional converter products pass their
    /// own storage base name and HMAC prefix here.
    /// </summary>
    public PlusLicenseManager(
        string storageBaseName = DefaultStorageBaseName,
        string licensePrefix = DefaultLicensePrefix)
    {
        // Blank or whitespace prefixes fall back to the default; otherwise the prefix is trimmed
        // and uppercased before the validator sees it, so "heip " and "HEIP" give the same keys.
        LicensePrefix = string.IsNullOrWhiteSpace(licensePrefix)
            ? DefaultLicensePrefix
            : licensePrefix.Trim().ToUpperInvariant();
        // Keys live under HKEY_CURRENT_USER, so each Windows user has a separate licence; a blank
        // base name maps to SOFTWARE\ObviLix.
        _registryKeyPath = $@"SOFTWARE\{(string.IsNullOrWhiteSpace(storageBaseName) ? DefaultStorageBaseName : storageBaseName.Trim())}";
        _validator = new LicenseValidator(LicensePrefix);
    }

    /// <summary>The uppercase prefix expected on this product's license keys.</summary>
    public string LicensePrefix { get; }

    /// <summary>Check if Plus license is currently valid.</summary>
    public bool IsLicensed
    {
        get
        {
            // The stored value is re-validated on every read, so a key edited by hand or written
            // for another prefix reads as unlicensed rather than trusted.
            var key = GetStoredLicenseKey();
            if (string.IsNullOrEmpty(key)) return false;
            return _validator.Validate(key).IsValid;
        }
    }

    /// <summary>Get the stored license key, or null if not licensed.</summary>
    public string? StoredLicenseKey
    {
        get
        {
            var key = GetStoredLicenseKey();
            if (string.IsNullOrEmpty(key)) return null;
            var result = _validator.Validate(key);
            // Returns the validator's normalized form, not the raw stored text, so callers see one
            // canonical spelling.
            return result.IsValid ? result.NormalizedKey : null;
        }
    }

    /// <summary>Activate a license key. Returns result with error info if invalid.</summary>
    public LicenseActivationResult Activate(string licenseKey)
    {
        // Nothing is written unless validation passes, so a bad key never replaces one already
        // stored.
        var result = _validator.Validate(licenseKey);
        if (!result.IsValid)
            return new LicenseActivationResult { Success = false, ErrorMessage = result.ErrorMessage };

        // NormalizedKey is non-null whenever IsValid is true, which the null-forgiving operator
        // relies on.
        StoreLicenseKey(result.NormalizedKey!);
        return new LicenseActivationResult { Success = true, LicenseKey = result.NormalizedKey };
    }

    /// <summary>Deactivate the current license.</summary>
    public void Deactivate()
    {
        try
        {
            // A missing subkey yields null and the delete is skipped; with throwOnMissingValue
            // false, deactivating twice is harmless.
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath, writable: true);
            key?.DeleteValue(PlusLicenseValueName, throwOnMissingValue: false);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Any registry failure or a value of a non-string type reads as "no key", which IsLicensed
    /// treats as unlicensed.
    /// </summary>
    private string? GetStoredLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
            return key?.GetValue(PlusLicenseValueName) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are swallowed, so Activate can report success even when the key was not persisted.
    /// </summary>
    private void StoreLicenseKey(string licenseKey)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryKeyPath);
            key.SetValue(PlusLicenseValueName, licenseKey);
        }
        catch { /* best effort */ }
    }
}
