namespace VelriVio.Launcher.Core.Update;

/// <summary>A fully-staged update waiting for the next clean exit.</summary>
public sealed record PendingUpdate(
    string Version,
    string StagedDir,
    string MainExe,
    List<PendingFile> Files,
    DateTimeOffset StagedAt);

/// <summary>
/// One staged file with its SHA-256 digest.
/// </summary>
public sealed record PendingFile(string Path, string Sha256);
