using System.Globalization;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Update;

/// <summary>How the launcher and its update helper address each other: --uc-update-helper in place of a launch.</summary>
public sealed record HelperArgs(HelperMode Mode, string InstallDir, int ParentPid)
{
    public const string Flag = "--uc-update-helper";

    public IReadOnlyList<string> ToArgs() =>
        [
            Flag, Mode == HelperMode.Apply ? "apply" : "rollback",
            "--install-dir", InstallDir, "--parent-pid", ParentPid.ToString(CultureInfo.InvariantCulture)
        ];

    /// <summary>null for anything that is not a well-formed helper invocation; an unrelated first argument is the normal path.</summary>
    public static HelperArgs? TryParse(IReadOnlyList<string> args)
    {
        // The form is exactly six arguments in a fixed order; any extra or reordered argument
        // means a normal launch.
        if (args == null || args.Count != 6 || args[0] != Flag
            || args[2] != "--install-dir" || args[4] != "--parent-pid")
            return null;
        HelperMode? mode = args[1] switch
        {
            "apply" => HelperMode.Apply,
            "rollback" => HelperMode.Rollback,
            _ => null
        };
        // The path must be fully qualified, so it is never resolved against the helper's working
        // directory.
        if (mode == null || string.IsNullOrWhiteSpace(args[3]) || !Path.IsPathFullyQualified(args[3]))
            return null;
        // NumberStyles.None rejects signs, spaces and separators, so "+12" and " 12" fail; zero is
        // rejected too.
        if (!int.TryParse(args[5], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0)
            return null;
        return new HelperArgs(mode.Value, args[3], pid);
    }
}

/// <summary>The launcher's side of updating itself: a copy of itself runs as a helper
/// (--uc-update-helper apply|rollback --install-dir DIR --parent-pid PID) that swaps the staged version in or restores
/// the previous one, because a running process cannot replace its own files.</summary>
public static class UpdateHandover
{
    /// <summary>Marks a helper copy among the files in an install directory (main exe + marker + timestamp).</summary>
    public const string HelperTag = ".uc-helper-";

    /// <summary>Passed to the launcher restarted after a failed swap, so it does not apply the staged update again.</summary>
    public const string NoApplyArg = "--uc-no-apply";

    /// <summary>How far a helper copy's timestamp may lie from now for the copy to count as recent.</summary>
    public static readonly TimeSpan HelperGrace = TimeSpan.FromMinutes(10);

    /// <summary>How long the helper waits for the old launcher to exit before swapping anyway. 30 s, settable for tests.</summary>
    public static TimeSpan ParentExitTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Copies the running main executable into the install directory under a fresh helper path (tmp + rename,
    /// so the file is never half there once the helper is started); the copy keeps the original's name as a prefix and
    /// IsRecentHelper recognises it by the marker + timestamp.</summary>
    public static string CopyHelper(string installDir, string runningExe, string mainExe, DateTime utcNow)
    {
        // The stamp has 14 digits, year down to second, matching the 14 characters that
        // IsRecentHelper reads back.
        string stamp = utcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        string file = HelperFileName(mainExe, stamp);
        string path = Path.Combine(installDir, file);
        // The temporary file sits in the same directory, so the move below is a rename on the same
        // volume.
        string tmp = path + ".uc-new";
        File.Copy(runningExe, tmp, overwrite: true);
        // The copy is given mode 0755 explicitly, so it can be started as a process whatever mode
        // the copy came out with.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// <summary>Whether a file in the install directory is a helper copy whose timestamp lies within HelperGrace of now.</summary>
    public static bool IsRecentHelper(string fileName, DateTime utcNow)
    {
        int tag = fileName.IndexOf(HelperTag, StringComparison.Ordinal);
        if (tag < 0)
            return false;
        string rest = fileName[(tag + HelperTag.Length)..];
        // The marker must be followed by all 14 stamp digits; any ".exe" suffix comes after them
        // and is ignored by the [..14] slice.
        if (rest.Length < 14)
            return false;
        // The stamp must lie within HelperGrace on either side of now, so a clock set back
        // slightly still counts; a copy 11 minutes old or 11 minutes ahead is not recent.
        return DateTime.TryParseExact(rest[..14], "yyyyMMddHHmmss",
                   CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime stamp)
               && utcNow - stamp < HelperGrace
               && stamp - utcNow < HelperGrace;
    }

    /// <summary>The helper copy's name: the main executable's with the helper marker and this run's timestamp appended,
    /// plus ".exe" on Windows.</summary>
    public static string HelperFileName(string mainExe, string stamp) =>
        mainExe + HelperTag + stamp + (OperatingSystem.IsWindows() ? ".exe" : "");

    /// <summary>What the helper did, for its log line and exit code.</summary>
    public static HelperOutcome RunApply(string root, string installDir, string currentVersion, int parentPid,
        IHelperProcesses procs, TimeSpan watchTime, TimeSpan poll)
    {
        string exe = Path.Combine(installDir, UpdateSwap.MainExeName());
        try
        {
            // Continue even when the wait times out: swapping anyway beats the update stalling forever, and the
            // health marker guards whatever follows.
            if (!procs.WaitForExit(parentPid, ParentExitTimeout))
                LauncherLog.Warn($"Update helper: launcher process {parentPid} is still running after "
                               + $"{ParentExitTimeout.TotalSeconds:0} s; swapping anyway");
            SwapResult swap = UpdateSwap.Apply(root, installDir, currentVersion);
            // Only an Applied result that has both a backup tag and a file list is watched; every
            // other result takes this branch and the launcher is restarted unchanged.
            if (swap is not { Status: SwapStatus.Applied, BackupTag: { } tag, Files: { } files })
            {
                if (swap.Status == SwapStatus.Rejected)
                    LauncherLog.Warn($"Update helper: staged update {swap.Version} rejected: {swap.Message}");
                else if (swap.Status == SwapStatus.Failed)
                    LauncherLog.Warn($"Update helper: staged update {swap.Version} could not be applied "
                                   + $"(previous files kept): {swap.Message}");
                else
                    LauncherLog.Info("Update helper: nothing to apply");
                // An update that failed to apply must not be applied again straight away by the restarted launcher.
                procs.Start(exe, swap.Status == SwapStatus.Failed ? new[] { NoApplyArg } : [], installDir);
                return HelperOutcome.NotApplied;
            }
            // The marker is begun before the new version starts, so a later rollback run finds the
            // backup tag and file list even if this helper dies while watching.
            UpdateHealth.Begin(root, swap.Version!, currentVersion, tag, files);
            LauncherLog.Info($"Update helper: {currentVersion} -> {swap.Version} swapped in {installDir} (backup tag {tag}); starting {swap.Version}");
            IWatchedProcess child = procs.Start(exe, [], installDir);
            return Watch(root, installDir, swap.Version!, tag, files, child, procs, watchTime, poll);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the watch, ends here without starting a launcher.
            LauncherLog.Error("Update helper failed", ex);
            return HelperOutcome.RollbackFailed;
        }
    }

    /// <summary>Waits for the health marker after a start: healthy ends this helper, "exited without a reading" restores
    /// the previous version, and "still starting when the time runs out" leaves the decision to the start counter.</summary>
    public static HelperOutcome Watch(string root, string installDir, string version, string tag,
        IReadOnlyList<string> files, IWatchedProcess? child, IHelperProcesses procs, TimeSpan watchTime, TimeSpan poll)
    {
        // Even with a zero watchTime, the marker and the child's exit are each checked once before
        // StillStarting is returned.
        DateTime deadline = DateTime.UtcNow + watchTime;
        while (true)
        {
            // Only a healthy marker for this same version ends the watch; versions that fail to
            // parse count as different.
            if (UpdateHealth.Read(root) is { Healthy: true } marker && SameVersion(marker.Version, version))
            {
                LauncherLog.Info($"Update helper: {version} started healthy");
                return HelperOutcome.Healthy;
            }
            if (child == null || child.HasExited)
            {
                // A final marker for this version written between the last check and the exit still
                // counts.
                if (UpdateHealth.Read(root) is { Healthy: true } last && SameVersion(last.Version, version))
                {
                    LauncherLog.Info($"Update helper: {version} started healthy");
                    return HelperOutcome.Healthy;
                }
                string why = child == null ? "did not start" : $"exit code {child.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "?"}";
                return RestorePrevious(root, installDir, version, tag, files, procs, $"{version} exited before it was healthy ({why})");
            }
            if (DateTime.UtcNow >= deadline)
            {
                LauncherLog.Warn($"Update helper: {version} is still starting after {watchTime.TotalSeconds:0} s; its start counter decides about a rollback");
                return HelperOutcome.StillStarting;
            }
            Thread.Sleep(poll);
        }
    }

    /// <summary>--uc-update-helper rollback: restores the previous version once the updated one failed to start healthy
    /// too often.</summary>
    public static HelperOutcome RunRollback(string root, string installDir, string currentVersion, int parentPid,
        IHelperProcesses procs)
    {
        try
        {
            if (!procs.WaitForExit(parentPid, ParentExitTimeout))
                LauncherLog.Warn($"Update helper: launcher process {parentPid} is still running; restoring anyway");
            HealthMarker? marker = UpdateHealth.Read(root);
            // A rollback needs a marker that names the running version and carries its tag and
            // file list; otherwise the marker is cleared and the current build is restarted, so
            // the launcher still comes back.
            if (marker is not { BackupTag: { } tag, Files: { } files } || !SameVersion(marker.Version, currentVersion))
            {
                LauncherLog.Warn("Update helper: no rollback information for this version; nothing restored");
                UpdateHealth.Clear(root);
                procs.Start(Path.Combine(installDir, UpdateSwap.MainExeName()), [], installDir);
                return HelperOutcome.RollbackFailed;
            }
            return RestorePrevious(root, installDir, marker.Version, tag, files, procs,
                $"{marker.Version} did not start healthy {UpdateHealth.MaxUnconfirmedStarts} times");
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Update helper rollback failed", ex);
            return HelperOutcome.RollbackFailed;
        }
    }

    /// <summary>The shared tail of a rollback: swap the backup back, record the rollback, start the previous build;
    /// when the restore is not possible, nothing is started and the marker is cleared.</summary>
    static HelperOutcome RestorePrevious(string root, string installDir, string version, string? tag,
        IReadOnlyList<string>? files, IHelperProcesses procs, string why)
    {
        string exe = Path.Combine(installDir, UpdateSwap.MainExeName());
        // This is read only for the log line; without a marker, generic wording is used.
        string previous = UpdateHealth.Read(root)?.PreviousVersion ?? "the previous version";
        string? rollbackError = UpdateSwap.Rollback(installDir, tag, files, UpdateSwap.MainExeName());
        if (rollbackError != null)
        {
            LauncherLog.Warn($"Update helper: {why}; rollback not possible: {rollbackError}");
            UpdateHealth.Clear(root);
            return HelperOutcome.RollbackFailed;
        }
        LauncherLog.Warn($"Update helper: {why}; restored {previous} and starting it");
        UpdateHealth.RecordRollback(root, version);
        procs.Start(exe, [], installDir);
        return HelperOutcome.RolledBack;
    }

    static bool SameVersion(string a, string b)
    {
        try
        {
            // ParseVersion throws LauncherException for an unparsable string, which counts as a
            // mismatch here.
            return SelfUpdater.ParseVersion(a) == SelfUpdater.ParseVersion(b);
        }
        catch (LauncherException)
        {
            return false;
        }
    }
}
