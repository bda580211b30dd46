using System.Text.Json;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Update;

/// <summary>The launcher's own update: stage, validate, apply, roll back and
/// clean up files that were already verified.</summary>
public static class UpdateSwap
{
    /// <summary>
    /// The marker sits directly in the updates root under this name. Read, Validate, Discard and
    /// both staging cleanups look for it there.
    /// </summary>
    public const string MarkerName = "pending.json";
    /// <summary>
    /// OldTag plus a stamp names the backup of a replaced file, and BadTag plus a stamp names a new
    /// file that a rollback set aside. NewTag names the temporary copy made during a swap.
    /// CleanupOld deletes any path containing the old or bad tag, or ending in the new tag, so
    /// shipped file and folder names must not contain them.
    /// </summary>
    public const string OldTag = ".uc-old-";
    public const string NewTag = ".uc-new";
    public const string BadTag = ".uc-bad-";

    /// <summary>Lay the verified package out in <paramref name="stagedDir"/> and
    /// record what was staged in the pending marker.</summary>
    /// <remarks>Every staged file is hashed here; validation later checks
    ///     the staged files against these hashes.</remarks>
    public static PendingUpdate Stage(string updatesRoot, string version, string stagedDir, string mainExe)
    {
        // Using the full path keeps the relative paths below, and the StagedDir stored in the
        // marker, independent of the working directory.
        var staged = Path.GetFullPath(stagedDir);
        var files = new List<PendingFile>();
        // Ordinal sorting gives the marker a stable file order, and Swap copies the files in that
        // same order.
        foreach (var file in Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories)
                                      .OrderBy(x => x, StringComparer.Ordinal))
        {
            // A link is refused rather than hashed, since reading it would read whatever it points
            // to.
            if (new FileInfo(file).LinkTarget != null)
                throw new UnsafePathException("Symbolic link in update package: " + file);
            // Paths are stored with forward slashes on every OS, so "bin\x.dll" on Windows becomes
            // "bin/x.dll". Validate converts enumerated files the same way before comparing.
            var rel = Path.GetRelativePath(staged, file).Replace(Path.DirectorySeparatorChar, '/');
            // The result is not used; the call is here only so that a path resolving outside the
            // staged folder throws.
            PathSafety.ResolveUnder(staged, rel);
            files.Add(new PendingFile(rel, Hash(file)));
        }

        // mainExe is compared against these relative forward-slash paths, so it must be given in
        // that form.
        if (files.All(f => f.Path != mainExe))
            throw new LauncherException("The update package does not contain " + mainExe);

        var pending = new PendingUpdate(version, staged, mainExe, files, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(updatesRoot);
        // Writing to a temp file and then moving it over the marker means a reader never sees a
        // half-written marker. A crash leaves at most the .tmp file.
        var tmp = Path.Combine(updatesRoot, MarkerName + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(pending, Opts));
        File.Move(tmp, Path.Combine(updatesRoot, MarkerName), overwrite: true);
        return pending;
    }

    private static readonly JsonSerializerOptions Opts = new(Json.Options) { WriteIndented = true };

    /// <summary>Syntactically valid pending marker, no staging checks.</summary>
    public static PendingUpdate? Read(string updatesRoot)
    {
        // Only JSON errors become null here. IO errors while reading the marker reach the caller.
        try
        {
            var marker = Path.Combine(updatesRoot, MarkerName);
            return File.Exists(marker)
                ? JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(marker), Json.Options)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The pending update when, and only when, everything checks out.
    /// Otherwise the staging folder and the marker are removed and the problem
    /// is reported.</summary>
    /// <remarks>Every file's path is re-checked (<see cref="PathSafety"/>)
    ///     and hashed against the hashes recorded at staging time.</remarks>
    public static PendingUpdate? Validate(string updatesRoot, string currentVersion, out string? rejected)
    {
        rejected = null;
        var pending = Read(updatesRoot);
        if (pending is null) return null;
        PendingUpdate? result;

        try
        {
            var staged = Path.GetFullPath(pending.StagedDir);
            // The trailing separator keeps a sibling folder from passing the prefix check: with
            // "/a/updates/" as the root, "/a/updates2/v" fails.
            var stagingRoot = Path.GetFullPath(updatesRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!staged.StartsWith(stagingRoot, StringComparison.Ordinal) || !Directory.Exists(staged))
                return Reject(updatesRoot, pending, "Staged update is missing or outside the update folder", out rejected);

            // An equal version counts as not newer. A LauncherException from ParseVersion is
            // caught below and becomes a rejection.
            if (SelfUpdater.ParseVersion(pending.Version) <= SelfUpdater.ParseVersion(currentVersion))
                return Reject(updatesRoot, pending, "The staged update is not newer than the installed launcher", out rejected);

            // This is re-checked because the marker is read back from disk.
            if (pending.Files.Count == 0 || pending.Files.All(f => f.Path != pending.MainExe))
                return Reject(updatesRoot, pending, "The staged update has no launcher executable", out rejected);

            var recorded = pending.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
            foreach (var f in pending.Files)
            {
                var p = PathSafety.ResolveUnder(staged, f.Path);
                // The comparison ignores case, so a marker with upper-case hex still matches the
                // lower-case output of Hash.
                if (!File.Exists(p) || !string.Equals(Hash(p), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Reject(updatesRoot, pending, "Staged file changed after verification: " + f.Path, out rejected);
            }
            // This second pass finds files added to the staged folder after staging, which the
            // per-file loop cannot see.
            foreach (var file in Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories))
                if (!recorded.Contains(Path.GetRelativePath(staged, file).Replace(Path.DirectorySeparatorChar, '/')))
                    return Reject(updatesRoot, pending, "Unexpected file in the staged update", out rejected);

            // Swap uses this full path as its source root.
            result = pending with { StagedDir = staged };
        }
        catch (UnsafePathException e) { return Reject(updatesRoot, pending, e.Message, out rejected); }
        catch (LauncherException e) { return Reject(updatesRoot, pending, e.Message, out rejected); }
        return result;
    }

    /// <summary>Remove the marker and the staged folder; report why.</summary>
    private static PendingUpdate? Reject(string updatesRoot, PendingUpdate pending, string reason, out string rejected)
    {
        Discard(updatesRoot, pending, reason);
        rejected = reason;
        return null;
    }

    /// <summary>Swap the staged files into <paramref name="installDir"/> and
    /// report the applied files and the backup tag, for rollback. A failure part
    /// way through is rolled back inside the swap, so either everything is the
    /// new version or nothing is.</summary>
    public static SwapResult Apply(string updatesRoot, string installDir, string currentVersion)
    {
        PendingUpdate pending;
        try
        {
            // The version is read before validation, because a rejection inside Validate removes the
            // marker and the staged folder. An IO failure leaves both in place for the next start.
            var version = Read(updatesRoot)?.Version;
            var v = Validate(updatesRoot, currentVersion, out var rejected);
            if (v is null)
                return rejected is null
                    ? new SwapResult(SwapStatus.NothingPending)
                    : new SwapResult(SwapStatus.Rejected, version, Message: rejected);
            pending = v;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SwapResult(SwapStatus.Failed, Message: e.Message);
        }

        try
        {
            // The stamp is all digits, which is what Rollback accepts. Its resolution is one
            // second, so two applies within the same second reuse the same backup names.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // On failure the pending update is not discarded, so it can be attempted again.
            var failure = Swap(pending, pending.StagedDir, installDir, stamp);
            if (failure is not null)
                return new SwapResult(SwapStatus.Failed, pending.Version, Message: failure);

            // The marker and staged folder are discarded only once every file is in place. The
            // backups stay in installDir for Rollback until CleanupOld removes them.
            Discard(updatesRoot, pending);
            return new SwapResult(SwapStatus.Applied, pending.Version, BackupTag: stamp,
                Files: pending.Files.Select(f => f.Path).ToList());
        }
        // A traversal or a symlink in the staged set is a broken package,
        // not a file operation; do not keep asking on every start.
        catch (UnsafePathException e)
        {
            return Discard(updatesRoot, pending, e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or LauncherException or JsonException)
        {
            return new SwapResult(SwapStatus.Failed, pending.Version, Message: e.Message);
        }
    }

    /// <summary>Restore the files replaced by the update with the given backup
    /// tag, but only while the backup of the main executable is still there.</summary>
    public static string? Rollback(string installDir, string? backupTag, IEnumerable<string> files, string mainExe)
    {
        // Digits only, as produced by Apply, so the tag can add no separator or ".." to a backup
        // name.
        if (string.IsNullOrEmpty(backupTag) || backupTag.Any(c => !char.IsDigit(c)))
            return "Invalid backup tag";
        // The main executable's backup stands in for the whole backup set.
        if (!HasBackup(installDir, backupTag, mainExe))
            return "The previous launcher executable is no longer there; nothing was changed";

        string? problem = null;
        foreach (var rel in files)
        {
            try
            {
                var dest = PathSafety.ResolveUnder(installDir, rel);
                var backup = dest + OldTag + backupTag;
                var hadBackup = File.Exists(backup);
                // A file with neither a backup nor a current copy is skipped.
                if (!hadBackup && !File.Exists(dest))
                    continue;

                // A file with no backup was new in the update; it is only moved aside with the bad
                // tag, and nothing is restored in its place.
                if (File.Exists(dest))
                    File.Move(dest, dest + BadTag + backupTag, overwrite: true);
                if (hadBackup)
                    File.Move(backup, dest);
            }
            // One file refusing the move does not stop the rest;
            // the first failure is returned.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or UnsafePathException)
            {
                // Only the first failure is kept.
                problem ??= rel + ": " + e.Message;
            }
        }
        return problem;
    }

    public static bool HasBackup(string installDir, string backupTag, string mainExe)
    {
        // A main executable path that resolves outside installDir counts as having no backup.
        try { return File.Exists(PathSafety.ResolveUnder(installDir, mainExe) + OldTag + backupTag); }
        catch (UnsafePathException) { return false; }
    }

    /// <returns>null on success; otherwise what went wrong (the old files are
    /// back by then).</returns>
    /// <remarks>Every file goes through a <c>.uc-new</c> copy with its
    ///     Unix mode fixed up before the move, so the destination never shows
    ///     a half-copied file. A failure mid-set rolls every already-moved
    ///     file back.</remarks>
    private static string? Swap(PendingUpdate p, string staged, string installDir, string stamp)
    {
        // Replaced files are recorded in order so they can be restored in reverse.
        var moved = new List<(string dest, string backup)>();
        var placed = new List<string>(); // new files already in place; removed on rollback
        try
        {
            foreach (var f in p.Files)
            {
                var src = PathSafety.ResolveUnder(staged, f.Path);
                var dest = PathSafety.ResolveUnder(installDir, f.Path);
                // ResolveUnder returned a path under installDir, so the directory name is never
                // null.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var fresh = dest + NewTag;
                // The copy goes to a sibling in the same folder, so the step that fills dest is a
                // rename.
                File.Copy(src, fresh, overwrite: true);
                // Mode rwxr-xr-x is set only on the main executable and only off Windows. Other
                // files keep the mode the copy gives them.
                if (f.Path == p.MainExe && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(fresh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                if (File.Exists(dest))
                {
                    var backup = dest + OldTag + stamp;
                    File.Move(dest, backup, overwrite: true);
                    moved.Add((dest, backup));
                }
                // No overwrite is needed: dest was moved away above or never existed.
                File.Move(fresh, dest);
                placed.Add(dest);
            }
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // New files are removed first and backups then moved back, so a file that had no
            // predecessor ends up absent.
            foreach (var path in placed)
                TryDelete(path);
            foreach (var (dest, backup) in ((IEnumerable<(string, string)>)moved).Reverse())
            {
                // overwrite covers a new file that TryDelete failed to remove.
                try { File.Move(backup, dest, overwrite: true); }
                catch { /* best effort */ }
            }
            // Only the file that failed can still have a .uc-new copy; the others were already
            // renamed.
            foreach (var f in p.Files)
                TryDelete(Path.Combine(installDir, f.Path.Replace('/', Path.DirectorySeparatorChar)) + NewTag);
            return e.Message;
        }
    }

    private static SwapResult Discard(string updatesRoot, PendingUpdate p, string? rejectReason = null)
    {
        // The marker goes first, so the update stops being pending even if its folder cannot be
        // removed.
        TryDelete(Path.Combine(updatesRoot, MarkerName));
        try
        {
            // A recursive delete happens only for a folder inside updatesRoot, whatever the marker
            // says.
            if (Directory.Exists(p.StagedDir) && Path.GetFullPath(p.StagedDir).StartsWith(Path.GetFullPath(updatesRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                Directory.Delete(p.StagedDir, recursive: true);
        }
        catch { /* removed on the next start */ }
        return rejectReason is null
            ? new SwapResult(SwapStatus.Applied, p.Version)
            : new SwapResult(SwapStatus.Rejected, p.Version, Message: rejectReason);
    }

    /// <summary>Remove leftovers of a previous update: old, bad and half-copied
    /// files, and the helpers the checker hands control to.</summary>
    /// <remarks>Helpers are kept for a grace period so a checker that is
    ///     just starting up can still find its own.</remarks>
    public static void CleanupOld(string installDir) => CleanupOld(installDir, DateTime.UtcNow);

    /// <summary>Same, with the current time injectable.</summary>
    public static void CleanupOld(string installDir, DateTime utcNow)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
            {
                // Whether a helper is recent is decided against the
                // injectable clock.
                var name = Path.GetFileName(file);
                // Helpers are handled first and skipped afterwards, so the tag rules below never
                // delete a recent helper.
                if (name.Contains(UpdateHandover.HelperTag, StringComparison.Ordinal))
                {
                    if (!UpdateHandover.IsRecentHelper(name, utcNow))
                        TryDelete(file);
                    continue;
                }
                // The old and bad tags may appear anywhere in the path; the new tag counts only at
                // the end.
                if (file.Contains(OldTag, StringComparison.Ordinal) || file.Contains(BadTag, StringComparison.Ordinal) ||
                    file.EndsWith(NewTag, StringComparison.Ordinal))
                    TryDelete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // retried on the next start
        }
    }

    /// <summary>Drop leftovers of finished updates: folders that are not the
    /// update being applied and launcher packages, including a partial
    /// download the launcher was killed in the middle of writing.</summary>
    /// <remarks>Packages are matched by their <c>launcher-*.zip</c> name.</remarks>
    public static void CleanupStaging(string updatesRoot)
    {
        try
        {
            if (!Directory.Exists(updatesRoot)) return;
            // Both sides are trimmed, so "x/" and "x" compare equal.
            var keep = Read(updatesRoot) is { } p ? Path.GetFullPath(p.StagedDir).TrimEnd(Path.DirectorySeparatorChar) : null;
            // Every other subfolder is removed, whatever its name.
            foreach (var dir in Directory.EnumerateDirectories(updatesRoot))
            {
                if (string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), keep, StringComparison.Ordinal))
                    continue;
                try { Directory.Delete(dir, recursive: true); }
                catch { /* in use or already gone */ }
            }
            // The trailing * also matches partial downloads such as "launcher-1.2.zip.part".
            foreach (var zip in Directory.EnumerateFiles(updatesRoot, "launcher-*.zip*"))
                TryDelete(zip);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // retried on the next start
        }
    }

    /// <summary>Remove update folders and launcher packages of versions up to
    /// the installed one. The staged folder of a pending update and a folder
    /// the running launcher (per <paramref name="runningPath"/>) is inside
    /// stay; newer leftovers stay too.</summary>
    /// <remarks>Returns the paths actually removed (folders and files)
    ///     for the start-up report line.</remarks>
    public static IReadOnlyList<string> CleanupApplied(string updatesRoot, string currentVersion, string? runningPath,
        Action<string>? log = null)
    {
        log ??= m => LauncherLog.Info(m);
        var removed = new List<string>();
        // An unparsable installed version is not a reason to fail
        // start-up; leftovers stay.
        Version current;
        try { current = SelfUpdater.ParseVersion(currentVersion); }
        catch (LauncherException) { return removed; }
        try
        {
            if (!Directory.Exists(updatesRoot)) return removed;
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(updatesRoot));
            var pending = Read(updatesRoot);
            var staged = pending is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(pending.StagedDir));

            var running = string.IsNullOrEmpty(runningPath) ? null : Path.GetFullPath(runningPath);
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
                // Only folders named with a version no newer than the installed one are removed,
                // and never the pending staged folder.
                if (!Accept(Path.GetFileName(full), current) || string.Equals(full, staged, StringComparison.Ordinal))
                    continue;
                // A separator is appended to both sides, so "/u/1.2" does not match a launcher
                // running in "/u/1.20/…", while a launcher running in "/u/1.2" itself does match.
                if (running is not null && (running + Path.DirectorySeparatorChar).StartsWith(full + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    log("Update leftover " + full + " not removed: the running launcher is inside it");
                    continue;
                }
                try { Directory.Delete(full, recursive: true); removed.Add(full); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    log("Update leftover " + full + " not removed (in use?): " + e.Message);
                }
            }

            foreach (var file in Directory.EnumerateFiles(root, "launcher-*.zip*"))
            {
                // Names that are not packages give null and stay.
                if (!Accept(ZipVersion(Path.GetFileName(file)), current))
                    continue;
                try { File.Delete(file); removed.Add(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    log("Update leftover " + file + " not removed (in use?): " + e.Message);
                }
            }
            if (removed.Count > 0)
                log($"Removed {removed.Count} update leftover(s) of versions up to {currentVersion} from {root}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("Update leftovers not cleaned: " + e.Message);
        }
        return removed;
    }

    /// <summary>The version part of a launcher package file name, for
    /// callers that decide about package files themselves; <c>null</c> for a
    /// name that is not a launcher package (complete or partial).</summary>
    public static string? ZipVersion(string name)
    {
        // r is the first ".zip". For example, "launcher-1.4.zip.part" gives "1.4", while
        // "launcher-.zip" and "launcher-1.4.zip.bak" give null.
        var r = name.IndexOf(".zip", StringComparison.Ordinal);
        if (!name.StartsWith("launcher-", StringComparison.Ordinal) || r <= "launcher-".Length)
            return null;
        var suffix = name[(r + 4)..];
        return suffix is "" or ".part" ? name["launcher-".Length..r] : null;
    }

    private static Version? TryVersion(string v)
    {
        try { return SelfUpdater.ParseVersion(v); }
        catch (LauncherException) { return null; }
    }

    public static string MainExeName() =>
        OperatingSystem.IsWindows() ? "VelriVio.Launcher.exe" : "VelriVio.Launcher";

    private static void TryDelete(string f)
    {
        // Every error is swallowed; the file is retried on the next start.
        try { if (File.Exists(f)) File.Delete(f); }
        catch { /* left for the next start */ }
    }

    private static string Hash(string f)
    {
        using var fs = File.OpenRead(f);
        // The result is 64 lower-case hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Removable leftover: a valid version no newer than the
    /// installed one. A newer package may be the update being staged right
    /// now; names that are not a version stay.</summary>
    private static bool Accept(string? v, Version current)
    {
        // A missing or unparsable version is never removable.
        if (v is not null && TryVersion(v) is { } parsed)
            return parsed <= current;
        return false;
    }
}
