using System.Windows;
using ObviLix.App.Preview;
using ObviLix.App.Purchasing;
using ObviLix.App.Views;
using ObviLix.Core.Conversion;
using ObviLix.Core.Licensing;
using ObviLix.Core.Localization;
using ObviLix.Core.Services;
using PmdConverter.Preview;

namespace ObviLix.App;

public partial class App : Application
{
	private static readonly object PreviewGate = new();
	private static FileSystemWatcher? _watcher;
	private static ConversionService? _watchService;
	private static readonly SemaphoreSlim WatchGate = new(1, 1);

	public static LicenseManager LicenseManager { get; } = new();

	public static PlusLicenseManager PlusLicenseManager { get; } = new();

	public static bool HasStandardEntitlement => LicenseManager.GetStatus().State == LicenseState.Licensed;

	/// <summary>Plus takes effect only with a Standard licence; a Plus key alone is only saved.</summary>
	public static bool HasPlusEntitlement => HasStandardEntitlement && PlusLicenseManager.IsLicensed;

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		Strings.ApplySavedOrWindowsDefault();
		ThemeManager.Apply();
		AppPurchaseSetup.Configure();
		LibraryStartMenuShortcut.Sync(HasPlusEntitlement);
		RestartFolderWatcher();

		var argument = e.Args.FirstOrDefault();
		if (string.Equals(argument, LibraryStartMenuShortcut.Arguments, StringComparison.OrdinalIgnoreCase))
		{
			// The upsell may be the only window before the library opens, so its closing must not end the app.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			OpenConversionLibrary(null);
			if (Windows.Count == 0)
				Shutdown();
			else
				ShutdownMode = ShutdownMode.OnLastWindowClose;
			return;
		}

		var main = argument is not null && Directory.Exists(argument) ? new MainWindow(argument) : new MainWindow();
		MainWindow = main;
		main.Show();
		if (Settings.Default.OnboardingCompleted)
			return;

		var wizard = new OnboardingWizardWindow { Owner = main };
		var accepted = wizard.ShowDialog() == true;
		if (wizard.DontShowAgain)
		{
			Settings.Default.OnboardingCompleted = true;
			Settings.Default.Save();
		}
		if (accepted)
			main.ApplyOnboardingAnswers(wizard.Answers);
	}

	protected override void OnExit(ExitEventArgs e)
	{
		_watcher?.Dispose();
		_watchService?.Dispose();
		base.OnExit(e);
	}

	/// <summary>Configures the Conversion Library once per process.</summary>
	public static void EnsurePreviewConfigured()
	{
		lock (PreviewGate)
		{
			if (!PreviewBootstrap.IsConfigured)
				PreviewBootstrap.Configure(new MagickImagePreviewBackend(), () => HasPlusEntitlement);
		}
	}

	/// <summary>Gives any window the dark or light title bar the main window uses.</summary>
	public static void HookTitleBarTheme(Window window)
	{
		window.SourceInitialized += (_, _) => Views.MainWindow.ApplyTitleBarTheme(window);
		Views.MainWindow.ApplyTitleBarTheme(window);
	}

	public static void OnLicenseStateChanged()
	{
		LibraryStartMenuShortcut.Sync(HasPlusEntitlement);
		foreach (var main in Current.Windows.OfType<MainWindow>())
		{
			main.UpdateTrialBanner();
			main.RefreshLibraryRecents();
		}
	}

	/// <summary>
	/// Opens the library for Plus owners and while the search trial lasts; anyone else is
	/// offered Plus instead.
	/// </summary>
	public static void OpenConversionLibrary(Window? owner, string? folder = null)
	{
		EnsurePreviewConfigured();
		if (!HasPlusEntitlement && !ConversionLibraryHost.GetSearchTrialStatus().Enabled)
		{
			new PlusUpsellWindow { Owner = owner }.ShowDialog();
			if (!HasPlusEntitlement)
				return;
		}
		ConversionLibraryHost.OpenLibrary(owner, folder);
	}

	/// <summary>The library an output belongs to: the Mirror output folder when set, else the scan root.</summary>
	public static string? ResolveLibraryIndexRoot(string? outputDir, string rootPath)
		=> !string.IsNullOrWhiteSpace(outputDir) ? outputDir
			: !string.IsNullOrWhiteSpace(rootPath) ? rootPath
			: null;

	public static void TryEnqueueLibraryIndex(string outputPath, string? preferredRoot)
	{
		try
		{
			EnsurePreviewConfigured();
			LibraryIndex.Enqueue(outputPath, preferredRoot);
		}
		catch
		{
			// Indexing is best-effort; a conversion never fails because of it.
		}
	}

	public static void TryFlushLibraryIndexInBackground(IEnumerable<string> outputPaths, string? root)
	{
		var paths = outputPaths.ToList();
		_ = Task.Run(() =>
		{
			try
			{
				EnsurePreviewConfigured();
				LibraryIndex.Flush(paths, root);
			}
			catch
			{
				// Best-effort, like TryEnqueueLibraryIndex.
			}
		});
	}

	/// <summary>
	/// Watches the folder chosen in WatchedFolderSettingsDialog and converts each HEIC that
	/// appears in it to JPG beside it, while the licence or trial allows.
	/// </summary>
	internal static void RestartFolderWatcher()
	{
		_watcher?.Dispose();
		_watcher = null;
		var folder = Settings.Default.WatchedFolder;
		if (!Settings.Default.WatchedFolderEnabled || !Directory.Exists(folder))
			return;

		_watcher = new FileSystemWatcher(folder) { EnableRaisingEvents = true };
		_watcher.Created += (_, e) => _ = ConvertWatchedFileAsync(e.FullPath, folder);
	}

	private static async Task ConvertWatchedFileAsync(string path, string folder)
	{
		// One file at a time, so each trial check sees the conversions recorded before it.
		await WatchGate.WaitAsync();
		try
		{
			if (!DirectoryScanner.IsHeicFile(path) || !LicenseManager.CanConvert())
				return;
			// The file is still being written when it appears; wait until it can be opened alone.
			for (var attempt = 0; attempt < 20; attempt++)
			{
				try
				{
					using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
						break;
				}
				catch (IOException)
				{
					await Task.Delay(500);
				}
			}

			if (_watchService is null)
			{
				_watchService = new ConversionService();
				if (!await _watchService.InitializeAsync())
					return;
			}
			var result = await _watchService.ConvertParallelAsync(
				[HeicFileInfo.Create(path, folder)!], OutputFormat.Jpg, OutputMode.InPlaceAlongside, null, folder,
				false, ConflictResolution.AutoRename, new Progress<ParallelConversionProgress>(), CancellationToken.None,
				false, false, false);
			if (result.SuccessCount > 0)
				LicenseManager.RecordConversions(result.SuccessCount);
		}
		catch
		{
			// A file that can't be converted is left as it is.
		}
		finally
		{
			WatchGate.Release();
		}
	}
}
