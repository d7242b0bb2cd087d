/*
 * Sync chooses Create or Remove from the entitlement flag and swallows any exception from either.
 * Create drives the Windows Script Host shell COM object by reflection. It asks the object for a
 * shortcut at the per-user Start menu Programs path, sets the shortcut's properties by name and
 * saves it. Because of this, no interop assembly is needed and a shortcut already at that path is
 * written over.
 */
using System.IO;
using System.Reflection;

namespace ObviLix.App.Purchasing;

/// <summary>
/// Creates the Start menu shortcut for <c>HEIC Converter.exe --library</c> while Plus is
/// active and removes it otherwise.
/// </summary>
internal static class LibraryStartMenuShortcut
{
	public const string Arguments = "--library";

	private const string FolderName = "HEIC Converter";
	private const string ShortcutName = "Conversion Library.lnk";

	public static void Sync(bool plusEntitled)
	{
		try
		{
			if (plusEntitled)
				Create();
			else
				Remove();
		}
		catch
		{
			// Best-effort.
		}
	}

	private static string GetShortcutPath()
	{
		var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
		return Path.Combine(programs, FolderName, ShortcutName);
	}

	private static void Create()
	{
		var exe = Environment.ProcessPath;
		// Nothing is created when the process path is unknown or the file no longer exists, since
		// the link would point nowhere.
		if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
			return;

		var shortcutPath = GetShortcutPath();
		var dir = Path.GetDirectoryName(shortcutPath);
		if (!string.IsNullOrWhiteSpace(dir))
			Directory.CreateDirectory(dir);

		// Null when WScript.Shell is not registered on the machine; the method then returns
		// without a shortcut.
		var shellType = Type.GetTypeFromProgID("WScript.Shell");
		if (shellType == null)
			return;

		var shell = Activator.CreateInstance(shellType);
		if (shell == null)
			return;

		var link = shellType.InvokeMember(
			"CreateShortcut",
			BindingFlags.InvokeMethod,
			null,
			shell,
			[shortcutPath]);
		if (link == null)
			return;

		var linkType = link.GetType();
		Set(linkType, link, "TargetPath", exe);
		Set(linkType, link, "Arguments", Arguments);
		Set(linkType, link, "WorkingDirectory", Path.GetDirectoryName(exe) ?? "");
		// WindowStyle 1 opens the target in a normal window.
		Set(linkType, link, "WindowStyle", 1);
		Set(linkType, link, "Description", "Open Conversion Library — browse and search converted photos");
		// Icon index 0 uses the first icon embedded in the executable.
		Set(linkType, link, "IconLocation", $"{exe},0");
		linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
	}

	private static void Remove()
	{
		var shortcutPath = GetShortcutPath();
		if (File.Exists(shortcutPath))
			File.Delete(shortcutPath);
	}

	private static void Set(Type type, object target, string property, object value)
	{
		type.InvokeMember(
			property,
			BindingFlags.SetProperty,
			null,
			target,
			new[] { value });
	}
}
