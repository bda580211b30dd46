using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Integrity;

namespace VelriVio.Launcher.Core.Library;

/// <summary>Instance operations of the library row menu: the per-build game folder with its
/// one-time carry-over of user preferences, "Verify files" and "Delete". <b>Pure core</b> - no
/// UI, no global launcher state.</summary>
public static class InstanceTools
{
	/// <summary>Top-level entries of an instance folder that hold user-generated data: they are
	/// listed in the delete plan and spared by a delete that keeps user data. Anything not listed
	/// here is the build's own.</summary>
	public static readonly string[] UserDataNames =
	{
		"saves",
		"screenshots",
		"schematics",
		"resourcepacks",
		"shaderpacks",
		"journeymap",
		"options.txt",
		"optionsof.txt",
		"servers.dat",
	};

	/// <summary>Per-file allowlist for the carry-over of user preferences into a newly created
	/// instance folder ('/'-separated paths relative to the instance folder).</summary>
	public static readonly string[] CarryOverFiles =
	{
		"options.txt",
		"optionsof.txt",
		"servers.dat",
		"config/velrivio_client-option-defaults.properties",
	};

	/// <summary>One instance folder per build (<paramref name="installPath"/> = the install
	/// root).</summary>
	public static string GameDirectory(string installPath, string buildId)
		=> Path.Combine(installPath, "instances", InstallLibrary.InstanceFolder(buildId));

	/// <summary>The folder to launch in: creates the build's folder, runs the one-time carry-over
	/// of user preferences from another instance of the same world (idempotent - a folder that
	/// already has options.txt is left alone), and writes the ownership marker which names
	/// <paramref name="serverId"/> as a known world. Carry-over failures are logged and never
	/// block the launch.</summary>
	public static string PrepareGameDirectory(string installPath, string buildId, string serverId)
	{
		// Resolved to an absolute path so the value returned, tagged and compared against siblings
		// is one stable form.
		string gameDir = Path.GetFullPath(GameDirectory(installPath, buildId));
		Directory.CreateDirectory(gameDir);
		try
		{
			// options.txt is what marks the carry-over as done: once it exists, this folder never
			// receives another carry-over, even when other carried files are still absent.
			if (!File.Exists(Path.Combine(gameDir, "options.txt")))
			{
				// Never returns gameDir itself; null when no sibling of the same world has any
				// non-empty carry-over file.
				var donor = LatestInstanceOf(gameDir, serverId);
				if (donor is not null)
					CarryOver(donor, gameDir);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LauncherLog.Warn($"Game options: carry-over to instances/{Path.GetFileName(gameDir)} failed: {ex.GetType().Name} {ex.Message}");
		}
		// Outside the try, so the marker is written whether the carry-over succeeded, failed or
		// found no donor.
		InstanceMarker.Tag(gameDir, buildId, serverId);
		return gameDir;
	}

	/// <summary>Play: refreshes <see cref="InstanceMarker.LastPlayedAt"/> on the launched
	/// instance's marker - the recency that <see cref="LatestInstanceOf"/> weighs.</summary>
	public static void MarkPlayed(string gameDir, string buildId, string serverId, DateTimeOffset? now = null)
		=> InstanceMarker.Tag(gameDir, buildId, serverId, now ?? DateTimeOffset.UtcNow);

	/// <summary>Tags the build folder of known worlds' <b>current</b> builds at startup, so
	/// instances created before any launch are found as carry-over sources. Only when the folder
	/// exists, is not a reparse point and no readable marker names the world yet. Failures are
	/// logged and never block startup.</summary>
	public static void TagCurrentBuilds(string installPath, IEnumerable<(string ServerId, string? BuildId)> worlds)
	{
		foreach (var (serverId, buildId) in worlds)
		{
			// Entries with a blank world id or no build have no folder to tag and are skipped
			// silently.
			if (string.IsNullOrWhiteSpace(serverId) || buildId is not { Length: > 0 })
				continue;
			try
			{
				var gameDir = Path.GetFullPath(GameDirectory(installPath, buildId));
				// A missing folder is not created here, and a linked folder is not tagged.
				if (!Directory.Exists(gameDir)
					|| new DirectoryInfo(gameDir).Attributes.HasFlag(FileAttributes.ReparsePoint))
					continue;
				// Skips the write when the marker already names this world, so repeated startups
				// leave the marker unchanged.
				if (InstanceMarker.Read(gameDir)?.ServerIds.Contains(serverId, StringComparer.Ordinal) == true)
					continue;
				InstanceMarker.Tag(gameDir, buildId, serverId);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				LauncherLog.Warn($"Game options: build folder of {serverId} not tagged: {ex.GetType().Name}");
			}
		}
	}

	/// <summary>The most recently used sibling instance of the same server_id: the newest
	/// mtime among its non-empty <see cref="CarryOverFiles"/>, or the marker's
	/// <see cref="InstanceMarker.LastPlayedAt"/> when that is later. Instances without any such
	/// file are no candidates. <c>null</c> when there is no candidate.</summary>
	public static string? LatestInstanceOf(string gameDir, string serverId)
	{
		// The parent of gameDir is the instances folder, so every sibling build folder is a
		// candidate.
		var root = Path.GetDirectoryName(Path.GetFullPath(gameDir))!;
		var self = Path.GetFullPath(gameDir);
		string? best = null;
		var bestKey = DateTimeOffset.MinValue;
		foreach (var other in Directory.EnumerateDirectories(root))
		{
			var full = Path.GetFullPath(other);
			// Ordinal comparison of full paths; this skips the folder being prepared.
			if (string.Equals(full, self, StringComparison.Ordinal))
				continue;
			if (new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
				continue;
			var marker = InstanceMarker.Read(full);
			if (marker is null
				|| !marker.ServerIds.Contains(serverId, StringComparer.Ordinal))
				continue;
			// Key example: options.txt at 10:00 and servers.dat at 12:00 give 12:00; a
			// LastPlayedAt of 13:00 then raises it to 13:00.
			DateTimeOffset? key = null;
			foreach (var rel in CarryOverFiles)
			{
				var file = SourceFile(full, rel);
				if (file is null) continue;
				if (key is null || file.LastWriteTimeUtc > key) key = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
			}
			if (key is null)
				continue;
			// A later Play recorded on the marker outranks raw file recency.
			if (marker.LastPlayedAt is { } played && played > key)
				key = played;
			// Strictly greater, so on equal keys the first folder enumerated wins, and enumeration
			// order is not defined.
			if (best is null || key > bestKey)
				(best, bestKey) = (full, key.Value);
		}
		return best;
	}

	/// <summary>A carry-over source path: a normal, non-empty file. Reparse points are excluded
	/// too: File.Copy copies the link's target.</summary>
	private static FileInfo? SourceFile(string dir, string rel)
	{
		var file = new FileInfo(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
		// An empty file neither makes its folder a candidate nor gets copied.
		if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length <= 0)
			return null;
		return file;
	}

	/// <summary>Copies <see cref="CarryOverFiles"/> from another instance into a freshly created
	/// folder - single allowlisted files only, never a blanket copy of the build. A destination
	/// that already exists wins, as does a source that isn't a regular file; the copy lands in a
	/// staging file first and takes its name in one rename. Each copy is individually
	/// best-effort.</summary>
	private static void CarryOver(string sourceDir, string gameDir)
	{
		foreach (var rel in CarryOverFiles)
		{
			var dest = Path.Combine(gameDir, rel.Replace('/', Path.DirectorySeparatorChar));
			// The staging file sits beside the destination, so the later rename stays in one
			// directory.
			var staging = dest + ".uc-tmp";
			try
			{
				// An existing file or directory at the destination always wins; nothing is
				// overwritten.
				if (File.Exists(dest) || Directory.Exists(dest)) continue;
				if (SourceFile(sourceDir, rel) is not { } src) continue;
				Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
				// overwrite: true replaces a staging file left behind by an earlier failed
				// attempt.
				File.Copy(src.FullName, staging, overwrite: true);
				// overwrite: false makes the rename throw if the destination appeared after the
				// check; the catch below then removes the staging file.
				File.Move(staging, dest, overwrite: false);
				LauncherLog.Info($"Game options: {rel} carried over from instances/{Path.GetFileName(sourceDir)} to instances/{Path.GetFileName(gameDir)}");
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				LauncherLog.Warn($"Game options: {rel} not carried over: {ex.GetType().Name} {ex.Message}");
				// A failed cleanup is swallowed; a leftover staging file is overwritten on the
				// next attempt.
				try
				{
					File.Delete(staging);
				}
				catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException)
				{
				}
			}
		}
	}

	/// <summary>Verify files: a read-only check of the build as it sits on disk (see
	/// <see cref="InstanceVerifier"/> for what is hashed).</summary>
	public static async Task<VerifyReport> VerifyAsync(
		IReadOnlyList<ManifestFile> clientFiles, string gameDir, CancellationToken ct = default)
	{
		// Checked counts the manifest entries passed in, not the files found on disk.
		int checkedCount = clientFiles.Count;
		var findings = await InstanceVerifier.ScanAsync(clientFiles, gameDir, ct);
		return new VerifyReport(checkedCount, findings);
	}

	/// <summary>What deleting the build folder of <paramref name="serverId"/> would touch: the
	/// folder's size, the <see cref="UserDataNames"/> entries found in it, and the other worlds
	/// whose build maps to the same folder. Throws when the world has no build assigned, or when
	/// the folder would resolve outside instances/.</summary>
	public static DeletePlan PlanDelete(string root, string serverId, IEnumerable<(string ServerId, string? Name, string? BuildId)> worlds)
	{
		var all = worlds.ToList();
		// An unknown serverId yields the default tuple, whose null BuildId throws below; with
		// duplicate ids the first entry counts.
		var buildId = all.FirstOrDefault(w => w.ServerId == serverId).BuildId;
		if (buildId is not { Length: > 0 })
			throw new NoBuildException();
		var folderName = InstallLibrary.InstanceFolder(buildId);
		var instancesDir = Path.GetFullPath(Path.Combine(root, "instances"));
		var gameDir = Path.GetFullPath(Path.Combine(instancesDir, folderName));
		// The folder must be a direct child of instances/; a name that resolves anywhere else,
		// through ".." or separators, throws before anything is measured.
		if (!string.Equals(Path.GetDirectoryName(gameDir), instancesDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
			throw new UnsafePathException("Instance folder outside instances/: " + folderName);
		// Only worlds with a build are compared; their Name may be null and is listed as is.
		var sharedWith = all.Where(w => w.ServerId != serverId
				&& w.BuildId is { Length: > 0 } otherBuild
				&& InstallLibrary.InstanceFolder(otherBuild) == folderName)
			.Select(w => w.Name).ToList();

		var userData = new List<UserDataEntry>();
		long bytes = 0;
		if (Directory.Exists(gameDir))
		{
			bytes = InstallLibrary.DirectorySize(gameDir);
			foreach (var name in UserDataNames)
			{
				var path = Path.Combine(gameDir, name);
				if (Directory.Exists(path))
				{
					// Empty or unreadable directories count 0 items and are left out of the plan.
					var items = SafeCount(path);
					if (items > 0)
						userData.Add(new UserDataEntry(name, InstallLibrary.DirectorySize(path), items));
				}
				else if (File.Exists(path))
				{
					// A file entry is listed even at zero length, always with one item.
					userData.Add(new UserDataEntry(name, new FileInfo(path).Length, 1));
				}
			}
		}

		return new DeletePlan(serverId, gameDir, bytes, userData, sharedWith);
	}

	/// <summary>Delete: per <paramref name="keepUserData"/> either the whole folder or everything
	/// except <see cref="UserDataNames"/> and the ownership marker. Returns the bytes actually
	/// freed. A plan whose folder is shared with another world is refused outright.</summary>
	public static long ExecuteDelete(DeletePlan plan, bool keepUserData)
	{
		if (plan.SharedWith.Count > 0)
			throw new LauncherException(
				"This build folder is used by another world: " + string.Join(", ", plan.SharedWith));
		if (!Directory.Exists(plan.Folder))
			return 0;
		// Measured before anything is removed; the return value is this figure minus what remains.
		var before = InstallLibrary.DirectorySize(plan.Folder);
		var root = new DirectoryInfo(plan.Folder);
		if (root.Attributes.HasFlag(FileAttributes.ReparsePoint))
		{
			// A linked root frees none of the target's bytes, hence 0.
			root.Delete(); // the link itself; the target is never followed
			return 0;
		}
		if (!keepUserData)
		{
			root.Delete(true);
			return before;
		}
		// Names match regardless of case; the marker is spared so the kept folder stays tagged to
		// its worlds.
		var spare = new HashSet<string>(UserDataNames, StringComparer.OrdinalIgnoreCase)
		{
			InstanceMarker.FileName,
		};
		foreach (var entry in root.EnumerateFileSystemInfos())
		{
			if (spare.Contains(entry.Name))
				continue;
			// Only real directories are deleted recursively; a directory link is removed on its
			// own.
			if (entry is DirectoryInfo d && !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
				d.Delete(true);
			else
				entry.Delete(); // a file or a link: a link goes, its target stays
		}
		// Freed bytes example: 500 MB before and 120 MB of saves left give 380 MB.
		return before - InstallLibrary.DirectorySize(plan.Folder);
	}

	/// <summary>Top-level entry count, 0 when unreadable.</summary>
	private static int SafeCount(string dir)
	{
		try
		{
			// Top-level entries only, not a recursive count.
			return Directory.EnumerateFileSystemEntries(dir).Count();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return 0;
		}
	}
}

/// <summary>The <see cref="InstanceTools"/> delete workflow's inputs, computed before anything
/// is destroyed: what the folder occupies, which part is user data, and whether another world
/// shares the folder.</summary>
public sealed record DeletePlan(
	string ServerId,
	string Folder,
	long Bytes,
	IReadOnlyList<UserDataEntry> UserData,
	IReadOnlyList<string> SharedWith)
{
	public bool Exists => Directory.Exists(Folder);
	/// <summary>
	/// Re-reads the disk on every access, so a folder removed after planning turns this false.
	/// </summary>
	public bool CanDelete => Exists && SharedWith.Count == 0;
	public long UserDataBytes => UserData.Sum(u => u.Bytes);
}

/// <summary>One <see cref="InstanceTools.UserDataNames"/> entry found in an instance folder:
/// saves, screenshot folders, options files and the like.
/// <see cref="Items"/> is 1 for a file entry, the top-level count for a folder.</summary>
public sealed record UserDataEntry(string Name, long Bytes, int Items);

/// <summary>Result of <see cref="InstanceTools.VerifyAsync"/>: how many manifest files were
/// checked and what was found.</summary>
public sealed record VerifyReport(int Checked, IReadOnlyList<TamperFinding> Findings)
{
	public bool Ok => Findings.Count == 0;
	public int Missing => Findings.Count(f => f.Kind == TamperKind.Missing);
	public int Modified => Findings.Count(f => f.Kind == TamperKind.Modified);
	public int Unknown => Findings.Count(f => f.Kind == TamperKind.Unknown);
}
