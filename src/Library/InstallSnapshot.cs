namespace VelriVio.Launcher.Core.Library;

/// <summary>One installed build on disk.</summary>
public sealed record InstalledBuild(string Folder, string Path, long Bytes, string? ServerId, DateTimeOffset? Installed = null);

/// <summary>
/// The Storage page's model of the install volume: what is installed, where it is, and how full the disk is.
/// </summary>
public sealed record InstallSnapshot(
    string Root,
    IReadOnlyList<InstalledBuild> Builds,
    long SharedBytes,
    long? FreeBytes,
    long? DriveBytes,
    string? DriveName)
{
    /// <summary>Everything the launcher has put on disk, builds and shared storage together.</summary>
    public long TotalBytes => SharedBytes + Builds.Sum(b => b.Bytes);

    /// <summary>
    /// Returns the first match in list order, which after Scan is the largest build. Server ids are
    /// compared case-sensitively, and the result is null when none matches.
    /// </summary>
    public InstalledBuild? ForServer(string serverId) =>
        Builds.FirstOrDefault(b => b.ServerId == serverId);

    /// <summary>
    /// Unknown disk figures stay null rather than zero.
    /// </summary>
    public static InstallSnapshot Empty(string root) => new(root, [], 0, null, null, null);
}
