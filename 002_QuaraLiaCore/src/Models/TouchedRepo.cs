/*
 * Describes a repository with its branch, dirty and unpushed counts and whether it belongs to the
 * active tab, with a display name derived from the root path.
 */
namespace QuaraLia.Core.Models;

public sealed class TouchedRepo
{
	public required string RootPath { get; init; }

	public string DisplayName => LastSegment(RootPath);

	public string? Branch { get; init; }

	public int DirtyCount { get; init; }

	public int UnpushedCount { get; init; }

	public bool IsActiveTabRepo { get; init; }

	/// <summary>
	/// Trailing separators are trimmed first, so "/src/app/" yields "app"; a path of only
	/// separators such as "/" is returned unchanged, and one with no separator is returned whole.
	/// </summary>
	private static string LastSegment(string path)
	{
		if (string.IsNullOrEmpty(path)) return path;
		var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		if (trimmed.Length == 0) return path;
		var separatorIndex = trimmed.LastIndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
		return separatorIndex < 0 ? trimmed : trimmed[(separatorIndex + 1)..];
	}
}
