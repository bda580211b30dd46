namespace VelriVio.Launcher.Core.Update;

/// <summary>The state an update leaves behind: the version swapped in, the one it replaced, how often the new version
/// was started, whether it was marked healthy, and when it was applied.</summary>
public sealed record HealthMarker(
    string Version,
    string PreviousVersion,
    int Starts,
    bool Healthy,
    DateTimeOffset AppliedAt,

    /// <summary>The swap's own identity and file list, so a rollback can restore exactly what it replaced; null for
    /// markers written without them.</summary>
    string? BackupTag = null,
    List<string>? Files = null);
