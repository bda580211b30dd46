using System.Security.Cryptography;

namespace VelriVio.Launcher.Core.Download;

/// <summary>One file to fetch.</summary>
public sealed record DownloadItem(
    string Url, string RelativePath, long? Size, string? Sha256 = null, string? Sha1 = null);

/// <summary>Aggregate progress reported to the UI.</summary>
public sealed record DownloadProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal);

public sealed class DownloadOptions
{
    /// <summary>Default number of parallel transfers.</summary>
    public const int DefaultParallelism = 12;

    /// <summary>The valid parallelism range, used by <see cref="ClampParallelism"/>.</summary>
    public const int MinParallelism = 1;
    public const int MaxParallelism = 32;

    /// <summary>
    /// Maximum parallel transfers. Defaults to <see cref="DefaultParallelism"/>.
    /// </summary>
    public int Parallelism { get; init; } = DefaultParallelism;
    public int MaxAttempts { get; init; } = 6;
    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound on the wait between retry attempts.
    /// </summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Per-read idle deadline.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>Receives a line for each retry; null logs nothing.</summary>
    public Action<string>? Log { get; init; }
    /// <summary>Injected randomness for jittered backoff.</summary>
    public Func<double>? Random { get; init; }

    /// <summary>
    /// For example, 0 becomes 1 and 100 becomes 32. Values from 1 to 32 pass through unchanged.
    /// </summary>
    public static int ClampParallelism(int n) => Math.Clamp(n, MinParallelism, MaxParallelism);
}

/// <summary>
/// A body read went silent past <see cref="DownloadOptions.StallTimeout"/>.
/// </summary>
public sealed class DownloadStalledException : IOException
{
    /// <summary>
    /// Derives from IOException, so callers that handle general I/O failures also catch stalls.
    /// </summary>
    public DownloadStalledException(string message) : base(message) { }
}
