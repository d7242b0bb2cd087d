using System.Windows;

namespace ObviLix.App;

/// <summary>Swaps the light and dark brush dictionaries; the choice persists in Settings.</summary>
public static class ThemeManager
{
	public static bool IsDarkMode => Settings.Default.IsDarkMode;

	public static void ToggleTheme()
	{
		Settings.Default.IsDarkMode = !IsDarkMode;
		Settings.Default.Save();
		Apply();
	}

	/// <summary>Puts the saved theme in place of the first merged dictionary of App.xaml.</summary>
	internal static void Apply()
	{
		var theme = new ResourceDictionary
		{
			Source = new Uri(IsDarkMode ? "src/Themes/Dark.xaml" : "src/Themes/Light.xaml", UriKind.Relative),
		};
		Application.Current.Resources.MergedDictionaries[0] = theme;
	}
}
