/*
 * Persists a chosen UI language, then relaunches the running executable and shuts this WPF
 * application down.
 */
using System.Diagnostics;
using System.Windows;
using ObviLix.Core.Localization;
using PmdConverter.Preview.Localization;

namespace ObviLix.App.Localization;

internal static class LanguageRestart
{
	internal static void SaveHostUiLanguage(string libraryTag)
	{
		// Any casing of "pt" is stored as "pt-BR", and a null or empty tag as "auto"; other tags
		// pass through unchanged.
		var stored = string.Equals(libraryTag, "pt", StringComparison.OrdinalIgnoreCase)
			? "pt-BR"
			: string.IsNullOrEmpty(libraryTag) ? "auto" : libraryTag;
		LanguageFile.Write(stored);
	}

	public static void ApplyAndRestart(string code)
	{
		LibraryUiLanguage.PersistPaired("ObviLix", code, SaveHostUiLanguage);

		var exe = Environment.ProcessPath;
		if (!string.IsNullOrEmpty(exe))
			Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });

		Application.Current.Shutdown();
	}
}
