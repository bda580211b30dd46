using System.Diagnostics;
using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Analytics;

/// <summary>
/// Turns one download session into its usage events: <c>download_start</c> on the first progress
/// report, a <c>download_progress_sample</c> at most every <see cref="SampleEvery"/> after it,
/// and one <c>download_finish</c> or <c>download_fail</c> from <see cref="End"/>. Progress arrives
/// from download workers, so the once-only steps are decided with Interlocked.
/// </summary>
public sealed class DownloadTelemetry
{
    /// <summary>The session reports every 200 ms; a sample is only wanted now and then.</summary>
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(30);

    private readonly string _kind;
    private readonly long _created;
    private long _lastSample;
    private int _started;
    private int _ended;

    /// <param name="kind">The download kind as <see cref="LauncherEvents.DownloadStart"/> takes it, e.g. "game".</param>
    public DownloadTelemetry(string kind)
    {
        _kind = kind;
        _created = Stopwatch.GetTimestamp();
    }

    /// <summary>The measured session; its counters fill the end event.</summary>
    public DownloadSession? Session { get; set; }

    public void OnProgress(TransferSnapshot snap)
    {
        // The final report of the disposing session comes after End and is not sampled.
        if (Volatile.Read(ref _ended) != 0) return;
        var now = Stopwatch.GetTimestamp();
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            Interlocked.Exchange(ref _lastSample, now);
            Telemetry.Track(() => LauncherEvents.DownloadStart(_kind, snap.FilesTotal, snap.BytesTotal, Cdn()));
            return;
        }
        var last = Interlocked.Read(ref _lastSample);
        // Only the worker that moves the mark sends the sample.
        if (Stopwatch.GetElapsedTime(last, now) < SampleEvery
            || Interlocked.CompareExchange(ref _lastSample, now, last) != last)
            return;
        Telemetry.Track(() => LauncherEvents.DownloadProgressSample(
            _kind, snap.BytesDone, snap.BytesTotal, (long)snap.BytesPerSecond, Cdn()));
    }

    /// <summary>
    /// Sends the finish event, or the fail event when there is an error or the download was
    /// cancelled (error class "cancelled"). Only the first call counts.
    /// </summary>
    public void End(Exception? error, bool cancelled)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        var elapsed = Stopwatch.GetElapsedTime(_created);
        Telemetry.Track(() =>
        {
            var s = Session;
            var snap = s?.Snapshot();
            if (error is null && !cancelled)
            {
                // The same figures as the session summary: all transferred bytes, their average
                // speed over the whole session, files done and retries.
                long bytes = s?.BytesTransferred ?? 0;
                long? speed = elapsed.TotalSeconds > 0 ? (long)(bytes / elapsed.TotalSeconds) : null;
                return LauncherEvents.DownloadFinish(_kind, (long)elapsed.TotalMilliseconds, snap?.FilesDone,
                    bytes, speed, s?.Retries, Cdn());
            }
            return LauncherEvents.DownloadFail(_kind, TelemetryErrors.DownloadErrorClass(error, cancelled),
                TelemetryErrors.HttpStatus(error), s?.Retries, snap?.BytesDone, Cdn());
        });
    }

    /// <summary>The host that has served the most bytes so far; null before the first request.</summary>
    private string? Cdn() => Session?.Hosts.MaxBy(h => Interlocked.Read(ref h.Bytes))?.Host;
}
