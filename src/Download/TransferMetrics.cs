using System;

namespace VelriVio.Launcher.Core.Download;

/// <summary>
/// A point-in-time view of one transfer. Byte counters may be zero for work
/// without a known size; file counters are planned targets.
/// </summary>
public sealed record TransferSnapshot(
    string? Stage,
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond,
    TimeSpan? Eta,
    int FilesDone,
    int FilesTotal)
{
    /// <summary>
    /// Null when there is no planned total. Clamped to the range 0 to 1.
    /// </summary>
    public double? Fraction => BytesTotal > 0 ? Math.Clamp(BytesDone / (double)BytesTotal, 0, 1) : null;
}

/// <summary>Smoothed transfer speed and remaining time.</summary>
public sealed class TransferRate
{
    public TimeSpan SpeedHalfLife { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan EtaHalfLife { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MinInterval { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan IdleAfter { get; init; } = TimeSpan.FromSeconds(8);

    private bool _started;
    private double _lastT;
    private long _lastBytes;
    private double _lastByteT;
    private bool _hasSpeed;
    private double _speed;
    /// <summary>
    /// Null means no estimate has been made yet, so the next one is taken as it is.
    /// </summary>
    private double? _eta;
    private double _etaT;

    /// <summary>The speed reported now; 0 while nothing is transferred.</summary>
    public double BytesPerSecond => _hasSpeed ? _speed : 0;

    /// <summary>
    /// Folds one sample into the estimate. Samples closer than
    /// <see cref="MinInterval"/> to the last one are skipped and their bytes
    /// count toward the next interval, so call it as often as the byte counter
    /// moves.
    /// </summary>
    public double Update(double seconds, long bytes)
    {
        // The first sample only sets the baseline and reports 0.
        if (!_started)
        {
            _started = true;
            _lastT = _lastByteT = seconds;
            _lastBytes = bytes;
            return 0;
        }

        var dt = seconds - _lastT;
        // The baseline stays where it is, so the bytes of skipped samples are counted in the next
        // interval.
        if (dt < MinInterval.TotalSeconds) return BytesPerSecond;

        // A counter that moves backwards counts as zero bytes.
        var db = Math.Max(0, bytes - _lastBytes);
        if (db > 0) _lastByteT = seconds;
        var inst = db / dt;
        // With the defaults, speed drops to 0 after 8 s without a single byte.
        if (seconds - _lastByteT >= IdleAfter.TotalSeconds)
        {
            // Nothing transferred for a while: the speed shows nothing instead
            // of a number frozen from the transfer that ended.
            _hasSpeed = false;
            _speed = 0;
            _eta = null;
        }
        else if (!_hasSpeed)
        {
            // The first interval with bytes sets the speed directly instead of smoothing up from
            // 0.
            if (db > 0) { _speed = inst; _hasSpeed = true; }
        }
        else _speed += Alpha(dt, SpeedHalfLife) * (inst - _speed);

        _lastT = seconds;
        _lastBytes = bytes;
        return BytesPerSecond;
    }

    /// <summary>
    /// The time left given the bytes not transferred yet, as a value that moves
    /// toward the target estimate instead of jumping to it.
    /// </summary>
    public TimeSpan? Eta(double seconds, long remaining)
    {
        if (remaining <= 0)
        {
            _eta = 0;
            _etaT = seconds;
            return TimeSpan.Zero;
        }
        // With no speed, the previous estimate is dropped, so the next one starts fresh.
        if (!_hasSpeed || _speed <= 0)
        {
            _eta = null;
            return null;
        }
        // For example, 600 MB left at 10 MB/s gives 60 s.
        var target = remaining / _speed;
        if (_eta is not double prev)
        {
            _eta = target;
        }
        else
        {
            // The previous estimate counts down with the clock; the remainder
            // then moves toward the new estimate. Without elapsed time the
            // previous estimate is kept.
            var dt = Math.Max(0, seconds - _etaT);
            var remainingPart = Math.Max(0, prev - dt);
            // For example, prev 60 s, dt 1 s and target 50 s: the remainder of 59 s moves by a
            // weight of about 0.129, giving about 57.8 s.
            _eta = dt > 0 ? remainingPart + Alpha(dt, EtaHalfLife) * (target - remainingPart) : prev;
        }
        _etaT = seconds;
        // Capped at MaxEta, which also keeps FromSeconds within range.
        return TimeSpan.FromSeconds(Math.Clamp(_eta.Value, 0, MaxEta.TotalSeconds));
    }

    /// <summary>The longest time left that is reported.</summary>
    public static TimeSpan MaxEta { get; } = TimeSpan.FromDays(7);

    /// <summary>The exponential smoothing weight for a sample dt seconds apart.</summary>
    public static double Alpha(double dt, TimeSpan halfLife)
        => halfLife <= TimeSpan.Zero ? 1 : 1 - Math.Pow(2, -dt / halfLife.TotalSeconds);
}
