using System.Configuration;

namespace ObviLix.App.Properties;

/// <summary>The app's per-user settings, saved by <see cref="ApplicationSettingsBase.Save"/>.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
	public static Settings Default { get; } = (Settings)Synchronized(new Settings());

	[UserScopedSetting, DefaultSettingValue("")]
	public string LastInputDirectory { get => (string)this[nameof(LastInputDirectory)]; set => this[nameof(LastInputDirectory)] = value; }

	[UserScopedSetting, DefaultSettingValue("")]
	public string LastOutputDirectory { get => (string)this[nameof(LastOutputDirectory)]; set => this[nameof(LastOutputDirectory)] = value; }

	[UserScopedSetting, DefaultSettingValue("{name}")]
	public string NamingPattern { get => (string)this[nameof(NamingPattern)]; set => this[nameof(NamingPattern)] = value; }

	[UserScopedSetting, DefaultSettingValue("Jpg")]
	public string SelectedFormats { get => (string)this[nameof(SelectedFormats)]; set => this[nameof(SelectedFormats)] = value; }

	[UserScopedSetting, DefaultSettingValue("Stacked")]
	public string LayoutMode { get => (string)this[nameof(LayoutMode)]; set => this[nameof(LayoutMode)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool ExtractTextOcr { get => (bool)this[nameof(ExtractTextOcr)]; set => this[nameof(ExtractTextOcr)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool ConvertToSrgb { get => (bool)this[nameof(ConvertToSrgb)]; set => this[nameof(ConvertToSrgb)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool OnboardingCompleted { get => (bool)this[nameof(OnboardingCompleted)]; set => this[nameof(OnboardingCompleted)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool ExifExpandedInPreview { get => (bool)this[nameof(ExifExpandedInPreview)]; set => this[nameof(ExifExpandedInPreview)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool IsDarkMode { get => (bool)this[nameof(IsDarkMode)]; set => this[nameof(IsDarkMode)] = value; }

	[UserScopedSetting, DefaultSettingValue("")]
	public string WatchedFolder { get => (string)this[nameof(WatchedFolder)]; set => this[nameof(WatchedFolder)] = value; }

	[UserScopedSetting, DefaultSettingValue("False")]
	public bool WatchedFolderEnabled { get => (bool)this[nameof(WatchedFolderEnabled)]; set => this[nameof(WatchedFolderEnabled)] = value; }

	[UserScopedSetting, DefaultSettingValue("NaN")]
	public double WindowLeft { get => (double)this[nameof(WindowLeft)]; set => this[nameof(WindowLeft)] = value; }

	[UserScopedSetting, DefaultSettingValue("NaN")]
	public double WindowTop { get => (double)this[nameof(WindowTop)]; set => this[nameof(WindowTop)] = value; }

	[UserScopedSetting, DefaultSettingValue("0")]
	public double WindowWidth { get => (double)this[nameof(WindowWidth)]; set => this[nameof(WindowWidth)] = value; }

	[UserScopedSetting, DefaultSettingValue("0")]
	public double WindowHeight { get => (double)this[nameof(WindowHeight)]; set => this[nameof(WindowHeight)] = value; }

	[UserScopedSetting, DefaultSettingValue("Normal")]
	public string WindowState { get => (string)this[nameof(WindowState)]; set => this[nameof(WindowState)] = value; }
}
