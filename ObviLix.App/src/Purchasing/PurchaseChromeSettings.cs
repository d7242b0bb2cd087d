/*
 * Remembers whether the purchase marketing chrome is collapsed, as a DWORD under
 * HKCU\SOFTWARE\ObviLix. The registry is read once and the value cached. A setter updates the
 * cache before writing, so the choice holds for the session even if the write fails. The flag only
 * hides anything for users with Standard but not Plus.
 */
using Microsoft.Win32;

namespace ObviLix.App.Purchasing;

internal static class PurchaseChromeSettings
{
	public const string ValueName = "PurchaseChromeCollapsed";

	private static bool? _cached;

	public static bool IsCollapsed
	{
		get
		{
			if (_cached.HasValue)
				return _cached.Value;

			_cached = Read();
			return _cached.Value;
		}
		set
		{
			_cached = value;
			Write(value);
		}
	}

	public static bool CanCollapse => App.HasStandardEntitlement && !App.HasPlusEntitlement;

	public static bool ShouldHideUnentitledMarketing => CanCollapse && IsCollapsed;

	private static string KeyPath => @"SOFTWARE\ObviLix";

	private static bool Read()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
			var raw = key?.GetValue(ValueName);
			// A nonzero DWORD, or the string "1" or "true", means collapsed; a missing key, any
			// other type or a read error counts as expanded.
			return raw switch
			{
				int i => i != 0,
				string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
				_ => false,
			};
		}
		catch
		{
			return false;
		}
	}

	private static void Write(bool collapsed)
	{
		try
		{
			using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
			key?.SetValue(ValueName, collapsed ? 1 : 0, RegistryValueKind.DWord);
		}
		catch
		{
			// Session-only if persistence fails.
		}
	}
}
