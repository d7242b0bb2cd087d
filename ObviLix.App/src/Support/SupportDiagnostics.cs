/*
 * Builds a support bundle and uploads it. CreatePackageAsync stages a temp folder with the
 * PowerShell diagnostic output, a machine summary and the tails of four native log files, then
 * zips the folder and deletes it. The caller may then rewrite the summary inside the zip with
 * WriteReplyContext. SendAsync posts the zip as multipart form data, along with the reply fields,
 * version, OS and license state.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObviLix.Core.Licensing;

namespace ObviLix.App.Support;

/// <summary>Collects blind-support bundles and posts them to the support API.</summary>
public static class SupportDiagnostics
{
	public const string SupportApiUrl = "https://vendor.example/api/support-logs";

	/// <summary>
	/// Each log copied into the bundle is capped at this many bytes, keeping its newest end.
	/// </summary>
	private const int MaxLogBytes = 1500000;

	/// <summary>
	/// One client is shared by all uploads; a post that runs past two minutes is cancelled by the
	/// client timeout and throws.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

	public static string AppVersion
	{
		get
		{
			var raw = Assembly.GetEntryAssembly()
				?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
				?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
				?? "unknown";
			// Drops build metadata after '+', so "1.4.2+abc123" becomes "1.4.2"; when neither
			// version source is present the result is "unknown".
			var plus = raw.IndexOf('+');
			return plus >= 0 ? raw[..plus] : raw;
		}
	}

	/// <summary>
	/// An unknown state value throws ArgumentOutOfRangeException, which is rethrown rather than
	/// reported as "Unknown". Since BuildMachineText and SendAsync call this, a new enum member
	/// makes them throw. Only failures while reading the status become "Unknown".
	/// </summary>
	public static string DescribeLicense()
	{
		try
		{
			var status = App.LicenseManager.GetStatus();
			return status.State switch
			{
				LicenseState.Trial => $"Trial ({status.TrialFilesRemaining} files remaining)",
				LicenseState.Licensed => App.HasPlusEntitlement ? "Licensed (Standard + Plus)" : "Licensed (Standard)",
				LicenseState.Expired => "Trial expired",
				_ => throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null),
			};
		}
		catch (ArgumentOutOfRangeException)
		{
			throw;
		}
		catch (Exception)
		{
			return "Unknown";
		}
	}

	public static string? FindScript()
	{
		// Candidates are tried in order and the first existing file wins, so a script beside the
		// app takes precedence over installed copies; null when none exists.
		return new[]
		{
			Path.Combine(AppContext.BaseDirectory, "Diagnose-ExplorerPreview.ps1"),
			Path.Combine(AppContext.BaseDirectory, "ShellExtension", "Diagnose-ExplorerPreview.ps1"),
			@"C:\Program Files\HEIC Converter\ShellExtension\Diagnose-ExplorerPreview.ps1",
			@"C:\Program Files\HEIC Explorer Preview\Diagnose-ExplorerPreview.ps1",
		}.FirstOrDefault(File.Exists);
	}

	/// <summary>Builds the bundle in the background; the user decides whether to send it.</summary>
	public static async Task<SupportPackage> CreatePackageAsync(
		string? samplePath,
		string email,
		string description,
		CancellationToken cancellationToken)
	{
		// The local time, to the second, ties the staging folder name to the zip name.
		var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
		var stage = Path.Combine(Path.GetTempPath(), $"heic-support-{stamp}");
		Directory.CreateDirectory(stage);
		var report = new StringBuilder();

		var script = FindScript();
		// A missing script does not stop the package; the report records its absence instead.
		if (script == null)
			report.AppendLine("Diagnose-ExplorerPreview.ps1 was not found next to the app or in the install folders.");
		else
			report.Append(await RunScriptAsync(script, samplePath, cancellationToken));

		var reportText = report.ToString();
		await File.WriteAllTextAsync(Path.Combine(stage, "diagnostic-report.txt"), reportText, cancellationToken);
		await File.WriteAllTextAsync(
			Path.Combine(stage, "machine.txt"),
			BuildMachineText(email, description, samplePath, script),
			cancellationToken);
		CopyLogs(stage);

		var zipPath = Path.Combine(Path.GetTempPath(), $"heic-support-logs-{stamp}.zip");
		// ZipFile.CreateFromDirectory throws if the target already exists, so a zip with the same
		// stamp is removed first.
		if (File.Exists(zipPath))
			File.Delete(zipPath);
		ZipFile.CreateFromDirectory(stage, zipPath);
		Directory.Delete(stage, recursive: true);

		return new SupportPackage(zipPath, reportText, samplePath);
	}

	/// <summary>Refresh email/description inside an already-built bundle before sending.</summary>
	public static void WriteReplyContext(SupportPackage package, string email, string description)
	{
		// Update mode edits the zip in place: the old machine.txt entry is deleted and a new one
		// written, and every other entry is kept.
		using var archive = ZipFile.Open(package.ZipPath, ZipArchiveMode.Update);
		archive.GetEntry("machine.txt")?.Delete();
		using var stream = archive.CreateEntry("machine.txt").Open();
		using var writer = new StreamWriter(stream);
		// FindScript runs again here, so the Script line reflects what exists now rather than at
		// packaging time.
		writer.Write(BuildMachineText(email, description, package.SamplePath, FindScript()));
	}

	public static async Task SendAsync(
		SupportPackage package,
		string email,
		string description,
		CancellationToken cancellationToken)
	{
		using var form = new MultipartFormDataContent();
		form.Add(new StringContent(email.Trim()), "email");
		form.Add(new StringContent(description.Trim()), "description");
		form.Add(new StringContent(AppVersion), "appVersion");
		form.Add(new StringContent(Environment.OSVersion.VersionString), "osVersion");
		form.Add(new StringContent(DescribeLicense()), "licenseState");
		// The whole zip is read into memory for the upload.
		var zipBytes = await File.ReadAllBytesAsync(package.ZipPath, cancellationToken);
		using var zipContent = new ByteArrayContent(zipBytes);
		zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
		form.Add(zipContent, "logs", Path.GetFileName(package.ZipPath));

		using var response = await Http.PostAsync(SupportApiUrl, form, cancellationToken);
		var body = await response.Content.ReadAsStringAsync(cancellationToken);
		// On a failure status the server's JSON "message" is preferred; otherwise the error names
		// the numeric status, e.g. "Support server returned 413."
		if (!response.IsSuccessStatusCode)
		{
			throw new InvalidOperationException(
				ReadApiMessage(body) ?? $"Support server returned {(int)response.StatusCode}.");
		}
	}

	/// <summary>
	/// Shared by CreatePackageAsync and WriteReplyContext so both produce the same machine.txt
	/// layout. A blank email becomes "(not entered)", and the description section is added only
	/// when it is not blank.
	/// </summary>
	private static string BuildMachineText(string email, string description, string? samplePath, string? script)
	{
		var machine = new StringBuilder();
		machine.AppendLine($"Collected: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
		machine.AppendLine($"App version: {AppVersion}");
		machine.AppendLine($"OS: {Environment.OSVersion.VersionString}");
		machine.AppendLine($"License: {DescribeLicense()}");
		machine.AppendLine($"Reply email: {(string.IsNullOrWhiteSpace(email) ? "(not entered)" : email.Trim())}");
		machine.AppendLine($"Sample: {samplePath ?? "(none)"}");
		machine.AppendLine($"Script: {script ?? "(missing)"}");
		if (!string.IsNullOrWhiteSpace(description))
		{
			machine.AppendLine();
			machine.AppendLine("What the user reported:");
			machine.AppendLine(description.Trim());
		}

		return machine.ToString();
	}

	private static async Task<string> RunScriptAsync(
		string scriptPath,
		string? samplePath,
		CancellationToken cancellationToken)
	{
		// For a script at C:\Tools\Diagnose.ps1 and a folder sample, this builds: & { &
		// 'C:\Tools\Diagnose.ps1' -SkipProfileSearch -HeicFolder '<folder>' *>&1 | Out-String
		// -Width 220 }.
		var command = new StringBuilder();
		// Single quotes are doubled because paths are embedded in PowerShell single-quoted
		// strings, where doubling is the only escape; PowerShell takes the typographic quotes
		// U+2018 to U+201B as single quotes too.
		command.Append("& { & '").Append(Regex.Replace(scriptPath, "['\u2018-\u201B]", "$0$0")).Append("' -SkipProfileSearch");
		if (!string.IsNullOrWhiteSpace(samplePath))
		{
			// An existing directory is passed as -HeicFolder; anything else, including a path that
			// does not exist, as -HeicFile.
			var flag = Directory.Exists(samplePath) ? "-HeicFolder" : "-HeicFile";
			command.Append(' ').Append(flag).Append(" '").Append(Regex.Replace(samplePath, "['\u2018-\u201B]", "$0$0")).Append('\'');
		}

		// *>&1 merges every PowerShell stream into output, which Out-String renders as text 220
		// columns wide.
		command.Append(" *>&1 | Out-String -Width 220 }");

		var psi = new ProcessStartInfo
		{
			FileName = "powershell.exe",
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		// The command goes in as a single ArgumentList item, so .NET quotes it as one argument. No
		// profile is loaded, and the execution policy is bypassed for this PowerShell process
		// only.
		psi.ArgumentList.Add("-NoProfile");
		psi.ArgumentList.Add("-NonInteractive");
		psi.ArgumentList.Add("-ExecutionPolicy");
		psi.ArgumentList.Add("Bypass");
		psi.ArgumentList.Add("-Command");
		psi.ArgumentList.Add(command.ToString());

		using var process = new Process { StartInfo = psi };
		if (!process.Start())
			return "Could not start PowerShell.";

		// Both pipes are read while the process runs, so a script with a lot of output cannot fill
		// a pipe buffer and stall before exiting.
		var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
		// The linked source cancels on the caller's token or after three minutes, whichever comes
		// first; the catch below tells them apart by checking the caller's token.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(TimeSpan.FromMinutes(3));

		try
		{
			await process.WaitForExitAsync(timeout.Token);
		}
		catch (OperationCanceledException)
		{
			try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }
			// A cancel by the caller goes on up once PowerShell is stopped.
			if (cancellationToken.IsCancellationRequested)
				throw;
			return "The troubleshooting script was stopped after 3 minutes.";
		}

		// Stderr text is appended after stdout, on its own line, only when it is not blank.
		var stdout = await stdoutTask;
		var stderr = await stderrTask;
		if (string.IsNullOrWhiteSpace(stderr))
			return stdout;
		return stdout + Environment.NewLine + stderr;
	}

	private static void CopyLogs(string stage)
	{
		var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		// Each log gets its own name in the bundle, so the copies under "Low" and the plain
		// folder, which share file names, do not overwrite each other.
		void CopyTail(string source, string destination)
		{
			CopyTailIfExists(source, Path.Combine(stage, destination));
		}

		CopyTail(Path.Combine(localAppData, "Low", "ObviLix", "native-preview.log"), "native-preview-low.log");
		CopyTail(Path.Combine(localAppData, "ObviLix", "native-preview.log"), "native-preview.log");
		CopyTail(Path.Combine(localAppData, "Low", "ObviLix", "native-thumbnail.log"), "native-thumbnail-low.log");
		CopyTail(Path.Combine(localAppData, "ObviLix", "native-thumbnail.log"), "native-thumbnail.log");
	}

	private static void CopyTailIfExists(string source, string destination)
	{
		if (!File.Exists(source))
			return;
		var length = new FileInfo(source).Length;
		// ReadWrite sharing lets a log be copied while another process still has it open for
		// writing.
		using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		using var output = File.Create(destination);
		// Over the cap, a marker line is written first and reading starts MaxLogBytes before the
		// end. For example, a 2,000,000-byte log yields the marker plus its last 1,500,000 bytes.
		if (length > MaxLogBytes)
		{
			var header = Encoding.UTF8.GetBytes($"--- truncated to the last {MaxLogBytes} bytes ---\r\n");
			output.Write(header);
			input.Seek(-MaxLogBytes, SeekOrigin.End);
		}

		input.CopyTo(output);
	}

	/// <summary>
	/// Returns the top-level "message" of a JSON error body. A body that is not valid JSON yields
	/// null, so SendAsync falls back to the status-code message.
	/// </summary>
	private static string? ReadApiMessage(string body)
	{
		try
		{
			using var document = JsonDocument.Parse(body);
			return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
