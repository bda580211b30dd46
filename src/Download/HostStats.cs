using System;
using System.Diagnostics;
using System.Threading;

namespace VelriVio.Launcher.Core.Download;

/// <summary>Transfer counters of one host of a session.</summary>
public sealed class HostStats
{
    internal HostStats(string host, Func<long> clock) { Host = host; _clock = clock; }

    private readonly Func<long> _clock;

    public string Host { get; }
    /// <summary>
    /// These are public fields so that callers can pass them by ref to Interlocked and Volatile.
    /// </summary>
    public long Bytes;
    public int Files;
    public int Requests;
    public int Retries;
    public int Failures;

    private readonly object _gate = new();
    /// <summary>
    /// Counts overlapping requests; the busy window is open while this is above zero.
    /// </summary>
    private int _inFlight;
    private long _activeSince;
    /// <summary>
    /// Holds the ticks of the closed busy windows.
    /// </summary>
    private long _activeTicks;

    /// <summary>
    /// The time this host spent with a request in flight: overlapping requests
    /// count once, not the sum of all requests.
    /// </summary>
    public TimeSpan Active
    {
        // Includes the window still open. For example, requests at 0–4 s and 2–6 s give 6 s, not
        // 8.
        get { lock (_gate) return TimeSpan.FromSeconds((_activeTicks + (_inFlight > 0 ? _clock() - _activeSince : 0)) / (double)Stopwatch.Frequency); }
    }

    public double AverageBytesPerSecond
        => Active.TotalSeconds > 0 ? Interlocked.Read(in Bytes) / Active.TotalSeconds : 0;

    internal void Begin()
    { lock (_gate) if (_inFlight++ == 0) _activeSince = _clock(); }

    internal void End()
    {
        lock (_gate)
        {
            // An end without a matching begin is ignored.
            if (_inFlight == 0) return;
            // The window closes and is added to the total only when the last request ends.
            if (--_inFlight == 0) _activeTicks += _clock() - _activeSince;
        }
    }
}
