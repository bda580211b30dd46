using System.IO;

namespace VelriVio.Launcher.Core.Library;

/// <summary>
/// Installed builds under the shared install folder (<c>&lt;root&gt;/instances/&lt;build id&gt;</c>), and which
/// server each one was built for.
///
/// Everything else under the root is shared launcher storage; it is reported as one total and never shown as a
/// build that can be removed.
/// </summary>
public static class InstallLibrary
{
    /// <summary>
    /// Sanitize a build id into a directory name: anything other than a letter, digit, <c>-</c> or <c>_</c>
    /// becomes <c>_</c>, so one can never escape the folder.
    /// </summary>
    public static string InstanceFolder(string buildId) => new(buildId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>
    /// Index the instance folders under <paramref name="root"/> and size each.
    /// </summary>
    /// <param name="worlds">Each <c>(server id, game dir)</c> the launcher still knows about.</param>
    public static InstallSnapshot Scan(string root, IEnumerable<(string ServerId, string GameDir)> worlds, CancellationToken ct = default)
    {
        // One owner per instance folder; the first server listed wins the label.
        var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Entries with an empty game dir are skipped. When two servers share a folder, TryAdd
        // keeps the first one.
        foreach (var (serverId, dir) in worlds)
        {
            if (!string.IsNullOrEmpty(dir))
            {
                // The key is the game dir's folder name, and lookups ignore case.
                owners.TryAdd(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)), serverId);
            }
        }

        var builds = new List<InstalledBuild>();
        var instancesDir = Path.Combine(root, "instances");
        if (Directory.Exists(instancesDir))
        {
            // Cancellation is checked per build folder and again inside each size walk.
            foreach (var build in SafeDirs(instancesDir))
            {
                ct.ThrowIfCancellationRequested();
                var folder = Path.GetFileName(build);
                builds.Add(new InstalledBuild(
                    folder,
                    build,
                    DirectorySize(build, ct),
                    owners.GetValueOrDefault(folder),
                    CreatedAt(build)));
            }
        }
        // Builds are sorted largest first. List.Sort is unstable, so builds of equal size keep no
        // fixed order.
        builds.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));

        long shared = 0;
        if (Directory.Exists(root))
        {
            foreach (var dir in SafeDirs(root))
            {
                // Every top-level folder except instances counts as shared. Loose files directly
                // under the root are not counted.
                if (!string.Equals(Path.GetFileName(dir), "instances", StringComparison.OrdinalIgnoreCase))
                {
                    shared += DirectorySize(dir, ct);
                }
            }
        }

        ct.ThrowIfCancellationRequested();
        // Probe may return null, and then free space, drive size and label are all null.
        var volume = DiskSpace.Probe(root);
        return new InstallSnapshot(root, builds, shared, volume?.FreeBytes, volume?.TotalBytes, volume?.Label);
    }

    /// <summary>
    /// When the build folder was created, for "Installed" in the Storage page.
    ///
    /// A creation time before 2000 falls back to the last write time; when neither is plausible, or the folder
    /// cannot be read, there is no date.
    /// </summary>
    static DateTimeOffset? CreatedAt(string dir)
    {
        try
        {
            var at = Directory.GetCreationTimeUtc(dir);
            // A year below 2000 is treated as an unset timestamp.
            if (at.Year < 2000)
            {
                at = Directory.GetLastWriteTimeUtc(dir);
            }
            return at.Year >= 2000 ? new DateTimeOffset(at, TimeSpan.Zero) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // An unreadable parent yields no directories rather than an exception.
    static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.GetDirectories(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// On-disk size of a directory tree. Never throws on I/O: anything unreadable mid-scan is skipped, because a
    /// Storage page that fails to open over one locked file is worse than one that undercounts by a few bytes.
    /// </summary>
    public static long DirectorySize(string dir, CancellationToken ct = default)
    {
        long total = 0;
        // Reparse points are skipped so linked files and folders are not counted twice.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // If the enumeration itself fails, whatever was summed before the failure is kept.
        try
        {
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles("*", options))
            {
                ct.ThrowIfCancellationRequested();
                // A file that vanished after being listed counts as zero bytes.
                try { total += file.Length; }
                catch (IOException) { /* moved mid-scan */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }
}
