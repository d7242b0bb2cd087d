/*
 * Decides whether a path is an image by comparing its extension case-insensitively against a fixed
 * list. It looks up the ImageMagick path once per instance and caches the result, including a null
 * one.
 */
using System.Collections.Generic;
using System.IO;
using ObviLix.Core.Services;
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
	/// Separates "not looked up yet" from "looked up and not found", so a missing executable is not
	/// searched for again on every call.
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

		_cachedMagickPath = ConversionService.FindMagickPath();
		_resolved = true;
		return _cachedMagickPath;
	}
}
