using System.IO.Enumeration;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// RelativePath is relative to the root and always uses '/' separators.
/// </summary>
public sealed record BackupFileEntry(string RelativePath, string FullPath, long Length);

public sealed record BackupFileSetOptions
{
	public required string Root { get; init; }
	public IReadOnlyList<string> ExcludedDirectories { get; init; } = Array.Empty<string>();
	public IReadOnlyList<string> ExcludedNamePatterns { get; init; } = Array.Empty<string>();

	// Zero disables the cap; larger files are left out of the backup.
	public long MaxFileBytes { get; init; }
}

public static class BackupFileSetScanner
{
	public static IEnumerable<BackupFileEntry> Enumerate(BackupFileSetOptions options, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(options);

		var root = Path.GetFullPath(options.Root);
		if (!Directory.Exists(root))
		{
			yield break;
		}

		// Entries are compared with root-relative paths, case-insensitively, with either slash and
		// outer slashes trimmed. "bin" therefore excludes only root/bin; a nested one needs
		// "src/app/bin".
		var excludedDirectories = options.ExcludedDirectories
			.Select(value => value.Replace('\\', '/').Trim('/'))
			.Where(value => value.Length > 0)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		// Depth-first: each directory's files come before any of its subdirectories.
		var pending = new Stack<string>();
		pending.Push(root);

		var files = new List<BackupFileEntry>();
		var subdirectories = new List<string>();

		while (pending.Count > 0)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var directory = pending.Pop();
			files.Clear();
			subdirectories.Clear();

			// A directory that cannot be listed is skipped, together with its subtree.
			if (!TryList(root, directory, options, excludedDirectories, files, subdirectories))
			{
				continue;
			}

			// Order within a directory, and the push order below, are both fixed here,
			// since FileSystemEnumerable's own order is not guaranteed.
			files.Sort(static (left, right) => string.CompareOrdinal(left.FullPath, right.FullPath));
			subdirectories.Sort(StringComparer.Ordinal);

			foreach (var entry in files)
			{
				yield return entry;
			}

			// Pushed in reverse so they pop in ascending ordinal order; for [a, b], b goes in
			// first and a is scanned next.
			for (var index = subdirectories.Count - 1; index >= 0; index--)
			{
				pending.Push(subdirectories[index]);
			}
		}
	}

	/// <summary>
	/// Does a full scan; its totals match a later Enumerate only while the tree is unchanged.
	/// </summary>
	public static (long Files, long Bytes) Measure(BackupFileSetOptions options, CancellationToken cancellationToken = default)
	{
		var files = 0L;
		var bytes = 0L;

		foreach (var entry in Enumerate(options, cancellationToken))
		{
			files++;
			bytes += entry.Length;
		}

		return (files, bytes);
	}

	private static bool TryList(
		string root,
		string directory,
		BackupFileSetOptions options,
		HashSet<string> excludedDirectories,
		List<BackupFileEntry> files,
		List<string> subdirectories)
	{
		try
		{
			// AttributesToSkip of None replaces the default that skips hidden and system entries, so
			// those are backed up too. Inaccessible entries are still passed over silently. The
			// constructor already opens the directory, so one gone since it was queued fails here.
			var enumeration = new FileSystemEnumerable<BackupFileEntry>(
				directory,
				Transform,
				new EnumerationOptions
				{
					RecurseSubdirectories = false,
					IgnoreInaccessible = true,
					AttributesToSkip = FileAttributes.None,
					ReturnSpecialDirectories = false,
				});

			foreach (var entry in enumeration)
			{
				// The transform declines several kinds of entry; see that method's own
				// explanation rather than restating its rules here.
				if (entry is null)
				{
					continue;
				}

				files.Add(entry);
			}

			return true;
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or DirectoryNotFoundException or IOException)
		{
			// An error part way through drops the whole directory, including files already
			// collected; the caller clears both lists before the next directory.
			return false;
		}

		BackupFileEntry? Transform(ref FileSystemEntry entry)
		{
			// A reparse point is a symlink, junction, or mount. Following one would
			// remount the source somewhere else and re-capture it under a second name;
			// there is no legitimate reason for a backup to contain the same tree twice.
			if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || IsNameExcluded(entry.FileName, options.ExcludedNamePatterns))
			{
				// Name patterns also apply to directories, so a matching directory name drops its
				// whole subtree.
				return null;
			}

			var full = Path.Join(directory, entry.FileName);

			if (entry.IsDirectory)
			{
				if (!excludedDirectories.Contains(ToRelative(root, full)))
				{
					subdirectories.Add(full);
				}

				return null;
			}

			// Strictly greater: with a cap of 100, a 100-byte file is kept.
			if (options.MaxFileBytes > 0 && entry.Length > options.MaxFileBytes)
			{
				return null;
			}

			return new BackupFileEntry(ToRelative(root, full), full, entry.Length);
		}
	}

	private static bool IsNameExcluded(ReadOnlySpan<char> name, IReadOnlyList<string> patterns)
	{
		foreach (var pattern in patterns)
		{
			// A blank pattern would otherwise match every single name and silently
			// empty the backup.
			if (string.IsNullOrWhiteSpace(pattern))
			{
				continue;
			}

			if (FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true))
			{
				return true;
			}
		}

		return false;
	}

	private static string ToRelative(string root, string path)
		=> Path.GetRelativePath(root, path).Replace('\\', '/');
}
