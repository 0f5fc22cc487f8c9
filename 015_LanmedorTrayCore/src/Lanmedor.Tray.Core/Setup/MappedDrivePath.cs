namespace Lanmedor.Tray.Core.Setup;

/// <summary>
/// Mapped network drives are session state (MS-FSA: a drive letter lives under the logon
/// session's DosDevices), so the service can neither reach a mapped root nor watch one — and
/// mapping a drive needs no elevation, making "use a letter" the obvious thing for a user to do.
/// The tray shows the letter the user picked and submits the UNC target the letter names; a UNC
/// with no mapping behind it passes through untouched. Pure — the probe is the caller's API.
/// </summary>
public static class MappedDrivePath
{
	/// <exception cref="ArgumentException"><paramref name="picked"/> is null or whitespace.</exception>
	public static RootPick Resolve(string picked, IUniversalNameResolver resolver)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(picked);
		ArgumentNullException.ThrowIfNull(resolver);

		// UNC and other non-letter picks come back unchanged, and the resolver is never called.
		if (!IsDriveLetterPath(picked))
			return new(picked, MappedFrom: null);

		// A drive letter no mapping answers for is a local disk — rejected downstream, as a
		// letter never was.
		var unc = resolver.TryGetUniversalName(picked);
		// For example, "z:\data" mapped to "\\srv\share\data" gives the UNC path with MappedFrom
		// "Z:". Only the letter and colon are kept, upper-cased.
		return IsUncShare(unc) && unc is not null
			// `\\server\share` or deeper: substituting the share root covers its subtree.
			? new(unc, MappedFrom: picked[..2].ToUpperInvariant())
			: new(picked, MappedFrom: null);
	}

	/// <summary>`D:\...` or `D:/...` — a bare letter is not a directory anyone picked.</summary>
	public static bool IsDriveLetterPath(string path) =>
		path is { Length: >= 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':'
		&& path[2] is '\\' or '/';

	private static bool IsUncShare(string? path)
	{
		// Also refuses one already in extended form — `\\?\` names no mapping's target.
		if (path is null || !path.StartsWith(@"\\", StringComparison.Ordinal)
			|| path.StartsWith(@"\\?\", StringComparison.Ordinal)
			|| path.StartsWith(@"\\.\", StringComparison.Ordinal)
			// A newline in a share path is how SetFileContent's coercion would forge an entry.
			|| path.Any(char.IsControl))
		{
			return false;
		}

		// "\\srv\share" splits to two segments and passes, while "\\srv" gives one and fails.
		// Because empty entries are dropped, doubled backslashes still count as two segments.
		return path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
	}
}
