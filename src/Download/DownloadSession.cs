using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Download;

/// <summary>
/// One launch or install worth of downloading: measures real byte progress and
/// reports it on a fixed cadence. The speed and ETA are smoothed over a few
/// seconds so the transfer rate shown stays steady.
///
/// The session flows with the async execution context (<see cref="Current"/>),
/// so workers running on that context see it without having to plumb anything
/// through the constructors.
/// </summary>
public sealed class DownloadSession : IDisposable
{
    /// <summary>
    /// AsyncLocal carries the value set in Begin into async work started after it; a value set
    /// inside a child flow does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<DownloadSession?> Ambient = new();
    private readonly Action<TransferSnapshot>? _onProgress;
    private readonly Func<long> _clock;
    private readonly DownloadSession? _previous;
    private readonly long _started;
    private readonly long _reportEveryTicks;
    private readonly object _gate = new();
    private readonly Dictionary<string, HostStats> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _planned = new(StringComparer.Ordinal);
    private readonly TransferRate _rate = new();
    private long _lastReport;
    private bool _disposed;
    private long _bytesTotal;
    private long _bytesDone;
    private long _transferred;
    private int _filesTotal;
    private int _filesDone;
    private int _retries;
    private int _failures;
    private string? _stage;
    private Dictionary<string, (long Bytes, int Files, int Requests, int Retries, int Failures, TimeSpan Active)> _stageBase
        = new(StringComparer.OrdinalIgnoreCase);

    private DownloadSession(
        string name, Action<TransferSnapshot>? onProgress, Func<long>? clock, TimeSpan? reportEvery)
    {
        Name = name;
        _onProgress = onProgress;
        _clock = clock ?? Stopwatch.GetTimestamp;
        _started = _clock();
        // Converted to timestamp ticks, so a custom clock must count in Stopwatch.Frequency units.
        // For example, 200 ms at a frequency of 10,000,000 gives 2,000,000 ticks.
        _reportEveryTicks = (long)(((reportEvery ?? TimeSpan.FromMilliseconds(200)).TotalSeconds) * Stopwatch.Frequency);
        // Halved so that now minus this value cannot overflow, yet it lies far enough back that
        // the first report always clears the throttle.
        _lastReport = long.MinValue / 2;
        // Captured here so that Dispose can restore the session that was current before this one.
        _previous = Ambient.Value;
    }

    public string Name { get; }

    /// <summary>
    /// How this download ended, as written to the session summary. The caller
    /// that knows the real outcome sets it; the per-host summary is written from
    /// Dispose, so a failed download keeps its full accounting.
    /// </summary>
    public string Outcome { get; set; } = "ended";

    /// <summary>The session of the current async flow, or <c>null</c> when nothing measures it.</summary>
    public static DownloadSession? Current => Ambient.Value;

    /// <summary>
    /// Makes this the current session until it is disposed. The first progress
    /// report is never throttled, which guarantees at least one snapshot for
    /// every download session regardless of speed.
    /// </summary>
    public static DownloadSession Begin(
        string name, Action<TransferSnapshot>? onProgress = null, Func<long>? clock = null,
        TimeSpan? reportEvery = null)
    {
        var session = new DownloadSession(name, onProgress, clock, reportEvery);
        Ambient.Value = session;
        return session;
    }

    public string? Stage { get { lock (_gate) return _stage; } }

    /// <summary>
    /// Starts a named stage inside the session. The next stage reports only its
    /// own transfer with its own average speed instead of smearing across the
    /// whole launch. The stage being left is written to the log as its own
    /// summary. Entering the stage already running only reports progress.
    /// </summary>
    public void EnterStage(string stage)
    {
        // Stays empty when the stage does not change, so nothing is logged in that case.
        IReadOnlyList<string> summary = [];
        lock (_gate)
        {
            if (_stage != stage)
            {
                // Folded before the base moves, so the summary can name what the
                // stage being left cost.
                summary = StageLinesLocked();
                // Sets the per-host baseline for the new stage. A host first seen later has no
                // entry and is measured from all zeros.
                _stageBase = _hosts.Values.ToDictionary(h => h.Host, Counters, StringComparer.OrdinalIgnoreCase);
                _stage = stage;
            }
        }
        // Outside the gate: the log synchronizes the write itself.
        foreach (var line in summary)
            LauncherLog.Info(line);
        // Forced even when the stage is unchanged.
        Report(force: true);
    }

    private static (long Bytes, int Files, int Requests, int Retries, int Failures, TimeSpan Active) Counters(HostStats h)
        => (Interlocked.Read(in h.Bytes), Volatile.Read(in h.Files), Volatile.Read(in h.Requests),
            Volatile.Read(in h.Retries), Volatile.Read(in h.Failures), h.Active);

    /// <summary>
    /// One line per host for the stage running right now: its slice of the total
    /// byte counters (totals and plan sizes are global), the hosts that stayed idle
    /// in this stage are omitted, and the busy time is the merged flight window.
    /// </summary>
    public IReadOnlyList<string> StageSummaryLines()
    { lock (_gate) return StageLinesLocked(); }

    private List<string> StageLinesLocked()
    {
        var lines = new List<string>();
        // Ordered by session-wide bytes, not by the bytes of this stage.
        foreach (var h in _hosts.Values.OrderByDescending(h => Interlocked.Read(in h.Bytes)))
        {
            var now = Counters(h);
            var before = _stageBase.GetValueOrDefault(h.Host);
            var bytes = now.Bytes - before.Bytes;
            var requests = now.Requests - before.Requests;
            // Hosts with no new bytes and no new requests in this stage are left out.
            if (bytes <= 0 && requests <= 0) continue;
            var active = now.Active - before.Active;
            lines.Add(
                $"Download stage '{_stage ?? "start"}' host {h.Host}: {FormatBytes(bytes)}, files {now.Files - before.Files}, requests {requests}," +
                $" retries {now.Retries - before.Retries}, failures {now.Failures - before.Failures}, active {FormatDuration(active)}," +
                $" avg {FormatSpeed(active.TotalSeconds > 0 ? bytes / active.TotalSeconds : 0)}");
        }
        return lines;
    }

    /// <summary>
    /// Plans a set of downloads: each distinct target adds its missing bytes to
    /// the total, so the progress fraction means something. Targets already
    /// planned are counted once.
    /// </summary>
    public void Plan(IEnumerable<DownloadItem> items, string baseDir)
    {
        long bytes = 0;
        int files = 0;
        foreach (var item in items)
        {
            string target;
            // A path that ResolveUnder rejects is skipped entirely and never recorded as planned.
            try { target = PathSafety.ResolveUnder(baseDir, item.RelativePath); }
            catch (UnsafePathException) { continue; }
            // Recorded before its size is checked, so a complete file still counts as planned, and
            // a repeated target adds nothing the second time.
            lock (_gate)
                if (!_planned.Add(target)) continue;
            var missing = MissingBytes(target, item.Size);
            // An installed file (null) adds neither bytes nor a file. A missing file without a
            // size adds a file with zero bytes.
            if (missing is long b) { bytes += b; files++; }
        }
        // When nothing new was planned, no report is sent.
        if (files == 0) return;
        Interlocked.Add(ref _bytesTotal, bytes);
        Interlocked.Add(ref _filesTotal, files);
        Report(force: true);
    }

    /// <summary>
    /// How much of a planned target still has to be transferred: nothing when the
    /// file is installed with the planned size (or exists without a planned size),
    /// the remainder when a partial is on disk, the whole size otherwise. Without
    /// a planned size a missing file counts with zero bytes.
    /// </summary>
    public static long? MissingBytes(string target, long? size)
    {
        try
        {
            var file = new FileInfo(target);
            // Null means no transfer is needed. When there is no planned size, the file only has
            // to exist.
            if (file.Exists && (size is not long s || file.Length == s)) return null;
            if (size is not long total) return 0;
            var partial = new FileInfo(target + ".part");
            // A partial file larger than the planned size is disregarded, so the full size counts.
            // For example, size 1000 with a 400-byte .part gives 600.
            return partial.Exists && partial.Length <= total ? total - partial.Length : total;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return size ?? 0; }
    }

    internal bool IsPlanned(string target) { lock (_gate) return _planned.Contains(target); }

    internal HostStats Host(Uri uri)
    {
        lock (_gate)
        {
            // Keyed without regard to case, so the HostStats keeps the casing of the first URI
            // seen for that host.
            if (!_hosts.TryGetValue(uri.Host, out var stats)) _hosts[uri.Host] = stats = new HostStats(uri.Host, _clock);
            return stats;
        }
    }

    internal void OnReceived(HostStats host, long n, bool planned)
    {
        Interlocked.Add(ref host.Bytes, n);
        Interlocked.Add(ref _transferred, n);
        // Unplanned bytes count toward the transfer speed only, never toward done or total.
        if (planned) AddDone(n);
        else Report();
    }

    /// <summary>
    /// Counts planned bytes as done. When the work done exceeds the planned
    /// total, the total grows to match it.
    /// </summary>
    internal void AddDone(long n)
    {
        var done = Interlocked.Add(ref _bytesDone, n);
        long total;
        do
        {
            total = Interlocked.Read(in _bytesTotal);
        } while (done > total && Interlocked.CompareExchange(ref _bytesTotal, done, total) != total);
        Report();
    }

    internal void OnFileDone(HostStats? host, bool planned)
    {
        // The host counts every finished file, planned or not.
        if (host is not null) Interlocked.Increment(ref host.Files);
        if (!planned) return;
        Interlocked.Increment(ref _filesDone);
        // The file total never ends up smaller than the files already done.
        int files, total;
        do
        {
            files = Volatile.Read(in _filesDone);
            total = Volatile.Read(in _filesTotal);
        } while (files > total && Interlocked.CompareExchange(ref _filesTotal, _filesDone, total) != total);
        Report();
    }

    /// <summary>
    /// Retries and failures only count; they never trigger a report.
    /// </summary>
    internal void OnRetry(HostStats host) { Interlocked.Increment(ref host.Retries); Interlocked.Increment(ref _retries); }
    internal void OnFailure(HostStats host) { Interlocked.Increment(ref host.Failures); Interlocked.Increment(ref _failures); }

    public long BytesTransferred => Interlocked.Read(in _transferred);
    public int Retries => Volatile.Read(in _retries);
    public IReadOnlyList<HostStats> Hosts { get { lock (_gate) return _hosts.Values.ToList(); } }

    /// <summary>The snapshot the session would report right now, smoothed like the periodic report.</summary>
    public TransferSnapshot Snapshot()
    {
        var seconds = (_clock() - _started) / (double)Stopwatch.Frequency;
        var done = Interlocked.Read(in _bytesDone);
        var total = Interlocked.Read(in _bytesTotal);
        var remaining = Math.Max(0L, total - done);
        double speed;
        TimeSpan? eta;
        // TransferRate keeps unguarded state, so concurrent snapshots are serialized here.
        lock (_gate)
        {
            // Speed is measured over all transferred bytes, including unplanned ones. The time
            // left uses planned bytes only.
            speed = _rate.Update(seconds, Interlocked.Read(in _transferred));
            // With no planned total, no time left is reported.
            eta = total <= 0 && remaining <= 0 ? null : _rate.Eta(seconds, remaining);
        }
        return new TransferSnapshot(
            Stage, done, total, speed, eta,
            Volatile.Read(in _filesDone), Volatile.Read(in _filesTotal));
    }

    private void Report(bool force = false)
    {
        // Without a handler, the throttle state is never touched.
        if (_onProgress is null) return;
        var now = _clock();
        var seen = Interlocked.Read(in _lastReport);
        // A cheap check before the compare-exchange.
        if (!force && now - seen < _reportEveryTicks) return;
        // One counter gates the reports, so concurrent workers get one report per
        // interval; forced reports always go through.
        if (!force && Interlocked.CompareExchange(ref _lastReport, now, seen) != seen) return;
        // A forced report also restarts the interval.
        if (force) Interlocked.Exchange(ref _lastReport, now);
        // A failing progress handler must not abort the download it only observes.
        try
        {
            // Snapshot feeds the rate estimator, so the reports also drive speed sampling.
            _onProgress(Snapshot());
        }
        catch (Exception ex)
        {
            LauncherLog.Warn($"Download progress handler failed ({ex.GetType().Name})");
        }
    }

    /// <summary>The per-host summary lines, output as one grouped block by <see cref="Dispose"/>.</summary>
    public IReadOnlyList<string> SummaryLines()
    {
        var elapsed = TimeSpan.FromSeconds((_clock() - _started) / (double)Stopwatch.Frequency);
        var lines = new List<string>();
        var transferred = BytesTransferred;
        lines.Add(
            $"Download session '{Name}' {Outcome}: {FormatBytes(transferred)} in {FormatDuration(elapsed)} " +
            $"(avg {FormatSpeed(elapsed.TotalSeconds > 0 ? transferred / elapsed.TotalSeconds : 0)}), " +
            $"files {Volatile.Read(in _filesDone)}/{Volatile.Read(in _filesTotal)}, planned " +
            $"{FormatBytes(Interlocked.Read(in _bytesTotal))}, retries {Retries}, " +
            $"failed files {Volatile.Read(in _failures)}");
        // Hosts is a copy taken under the lock; the counters are read afterwards without it.
        foreach (var host in Hosts.OrderByDescending(h => h.Bytes))
        {
            lines.Add(
                $"Download host {host.Host}: {FormatBytes(host.Bytes)}, files {host.Files}, requests {host.Requests}, " +
                $"retries {host.Retries}, failures {host.Failures}, active {FormatDuration(host.Active)}, " +
                $"avg {FormatSpeed(host.AverageBytesPerSecond)}");
        }
        return lines;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Restores the previous session only if this one is still current in the disposing flow.
        if (ReferenceEquals(Ambient.Value, this)) Ambient.Value = _previous;
        // The final forced report goes out before the summaries are written.
        Report(force: true);
        // The running stage and the whole session are written to the log.
        foreach (var line in StageSummaryLines()) LauncherLog.Info(line);
        foreach (var line in SummaryLines()) LauncherLog.Info(line);
    }

    /// <summary>
    /// Uses binary units and invariant digits. For example, 1,572,864 gives "1.5 MB". Anything
    /// below 1024, including negative values, prints as bytes.
    /// </summary>
    public static string FormatBytes(long b)
        => b >= 1L << 30 ? (b / (double)(1L << 30)).ToString("0.00", CultureInfo.InvariantCulture) + " GB"
         : b >= 1L << 20 ? (b / (double)(1L << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
         : b >= 1L << 10 ? (b / (double)(1L << 10)).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
         : b + " B";

    /// <summary>
    /// The speed is truncated to whole bytes before formatting.
    /// </summary>
    public static string FormatSpeed(double bps) => FormatBytes((long)bps) + "/s";

    /// <summary>
    /// For example, 3725 s gives "1 h 2 m", 75 s gives "1 m 15 s", and 12.34 s gives "12.3 s".
    /// </summary>
    public static string FormatDuration(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} m"
         : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} m {t.Seconds} s"
         : t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
}
