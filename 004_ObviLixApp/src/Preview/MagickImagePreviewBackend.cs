using System.Collections.Generic;
using System.IO;
using PmdConverter.Preview.Abstractions;

namespace ObviLix.App.Preview;

/// <summary>
/// Recognises image files by extension and locates the ImageMagick executable used for previews.
/// </summary>
public sealed class MagickImagePreviewBackend : IImagePreviewBackend
{
	private static readonly string[] ImageExtensions =
	{
		".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif",
	};

	private string? _cachedMagickPath;
	/// <summary>
	/// A separate flag caches a null result too, so a failed search is not repeated.
	/// </summary>
	private bool _resolved;

	public bool IsImage(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return false;

		var ext = Path.GetExtension(path);
		if (string.IsNullOrEmpty(ext))
			return false;

		foreach (var candidate in ImageExtensions)
		{
			if (string.Equals(ext, candidate, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}

	public string? FindMagickPath()
	{
		if (_resolved)
			return _cachedMagickPath;

		_cachedMagickPath = ResolveMagickPath();
		_resolved = true;
		return _cachedMagickPath;
	}

	private static string? ResolveMagickPath()
	{
		foreach (var candidate in EnumerateMagickCandidates())
		{
			try
			{
				// Returns the first existing candidate, so bundled copies beat parent folders,
				// which beat PATH.
				if (File.Exists(candidate))
					return Path.GetFullPath(candidate);
			}
			catch
			{
				// Candidate path is not usable (ex: invalid characters); skip and keep probing.
			}
		}

		return null;
	}

	private static IEnumerable<string> EnumerateMagickCandidates()
	{
		var baseDir = AppContext.BaseDirectory;

		yield return Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe");
		yield return Path.Combine(baseDir, "ImageMagick", "x86", "magick.exe");

		DirectoryInfo? dir = null;
		try
		{
			dir = new DirectoryInfo(baseDir);
		}
		catch
		{
			dir = null;
		}

		// Walks the base directory and up to seven parents, stopping early at the root.
		for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
		{
			yield return Path.Combine(dir.FullName, "ImageMagick", "x64", "magick.exe");
			yield return Path.Combine(dir.FullName, "Assets", "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", "magick.exe");
			yield return Path.Combine(dir.FullName, "ObviLix", "Assets", "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64", "magick.exe");
		}

		var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
		// Blank PATH entries such as a trailing separator are skipped.
		foreach (var part in pathEnv.Split(Path.PathSeparator))
		{
			if (!string.IsNullOrWhiteSpace(part))
				yield return Path.Combine(part, "magick.exe");
		}
	}
}
