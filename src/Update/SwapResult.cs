namespace VelriVio.Launcher.Core.Update;

/// <summary>
/// Outcome of a swap; the optional details default to null.
/// </summary>
public sealed record SwapResult(
    SwapStatus Status,
    string Version = null,
    string Message = null,
    string BackupTag = null,
    IReadOnlyList<string> Files = null);

/// <summary>What <see cref="UpdateSwap.Apply"/> did with the staged update.</summary>
public enum SwapStatus { NothingPending, Applied, Rejected, Failed }
