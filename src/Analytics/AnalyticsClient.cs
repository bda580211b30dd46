using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Analytics
{
    //
    // The in-launcher telemetry pipeline. `Track` checks the event catalogue and drops what is not
    // in it; `Wrap` puts the envelope together, and the client session is one GUID for this process;
    // `ApplyOptOut` removes queued events that are not essential once the user has opted out.
    //
    public sealed class AnalyticsClient : IDisposable
    {
        private readonly AnalyticsQueue _queue;
        private readonly string? _queuePath;
        private readonly Func<AnalyticsTransport?> _transport;
        private readonly Func<bool> _optedOut;
        private readonly TimeProvider _time;

        // The timer fires ten seconds after `Start` and then every thirty seconds.
        public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

        // Standing in when the answer does not say how long a 429 or 503 needs.
        public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(60);

        // A 404 or 405 means a wrong route; uploads pause this long.
        public static readonly TimeSpan RouteMissingPause = TimeSpan.FromHours(1);

        public AnalyticsClient(Guid installId, string clientVersion, AnalyticsQueue queue,
                               string? queuePath, Func<AnalyticsTransport?> transport,
                               Func<bool> optedOut, TimeProvider? time = null)
        {
            InstallId = installId;
            // Falls back to "0" when LauncherEvents.Version yields null.
            ClientVersion = LauncherEvents.Version(clientVersion) ?? "0";
            _queue = queue;
            _queuePath = queuePath;
            _transport = transport;
            _optedOut = optedOut;
            _time = time ?? TimeProvider.System;
        }

        private readonly SemaphoreSlim _flushLock = new(1, 1);
        /// <summary>
        /// MinValue lets the first flush go without delay.
        /// </summary>
        private DateTimeOffset _notBefore = DateTimeOffset.MinValue;
        private int _failures;
        private Timer? _timer;

        public Guid InstallId { get; }
        public Guid SessionId { get; } = Guid.NewGuid();
        public string ClientVersion { get; }
        public AnalyticsQueue Queue => _queue;

        // True means: no `Track` family member may queue or transport a non-essential event.
        public bool OptedOut => _optedOut();

        // An event whose name is not in the catalogue is not queued; no flush is started because
        // of an event.
        public bool Track(TelemetryEvent e)
        {
            // Unknown names are rejected before the opt-out check, so an unlisted event is never
            // queued, whatever the flag.
            if (!LauncherEvents.Names.Contains(e.Name))
                return false;
            if (OptedOut && !LauncherEvents.IsEssential(e.Name, e.Props))
                return false;

            _queue.Enqueue(Wrap(e));
            return true;
        }

        // The caller does not name a single datum of the envelope.
        public AnalyticsEnvelope Wrap(TelemetryEvent e) =>
            new()
            {
                EventId = Guid.NewGuid().ToString("D"),
                EventName = e.Name,
                Ts = _time.GetUtcNow().ToUnixTimeMilliseconds(),
                SchemaVersion = LauncherEvents.SchemaVersion,
                ClientVersion = ClientVersion,
                ClientSessionId = SessionId.ToString("D"),
                Props = e.Props,
            };

        // Remove what the opt-out flag no longer makes sendable — a batch that has already left
        // cannot be taken back. The flag is looked at before the scan.
        public void ApplyOptOut()
        {
            if (OptedOut)
                _queue.RemoveWhere(e => !LauncherEvents.IsEssential(e.EventName, e.Props));
        }

        // The limits of one upload request.
        public const int MaxBatch = 500;
        public const int MaxBatchBytes = 900 * 1024;
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);

        public void Start()
        {
            // The ??= makes repeated Start calls harmless. The discarded task cannot fault
            // unobserved because FlushSafeAsync catches everything.
            _timer ??= new Timer(_ => _ = FlushSafeAsync(), null, TimeSpan.FromSeconds(10), FlushInterval);
        }

        private async Task FlushSafeAsync()
        {
            try
            {
                await FlushAsync(CancellationToken.None);
            }
            catch (Exception e)
            {
                LauncherLog.Warn($"Usage statistics: upload failed ({e.GetType().Name})");
            }
        }

        // ---- The HTTP half of the session: one decision, one backoff.

        public static BatchAction Decide(int status) => status switch
        {
            >= 200 and < 300 => BatchAction.Sent,
            429 or 503 => BatchAction.RetryAfter,
            404 or 405 => BatchAction.DropAndPause,
            >= 400 and < 500 => BatchAction.Drop,
            _ => BatchAction.Backoff,
        };

        public static byte[] Serialize(Guid installId, IReadOnlyList<AnalyticsEnvelope> events) =>
            JsonSerializer.SerializeToUtf8Bytes(
                new AnalyticsBatch(installId.ToString("D"), events), AnalyticsEnvelope.Json);

        public static byte[] Gzip(byte[] raw)
        {
            using var buf = new MemoryStream();
            using (var gz = new GZipStream(buf, CompressionLevel.Fastest, leaveOpen: true))
                gz.Write(raw);
            // The inner using must end first, so the gzip stream writes its trailer into the
            // buffer before it is copied out.
            return buf.ToArray();
        }

        // The earliest moment the next batch may leave.
        public DateTimeOffset NotBefore => _notBefore;

        // Up to four batches per call; a further batch is only sent after a full one went through.
        public async Task FlushAsync(CancellationToken ct)
        {
            // A zero wait makes this a try-lock: if another flush holds it, this call returns at
            // once without flushing or saving, and it must return before the try so the finally
            // never releases a lock it does not hold.
            if (!await _flushLock.WaitAsync(0, CancellationToken.None))
                return;
            try
            {
                for (int pass = 0; pass < 4; pass++)
                {
                    // Checked on every pass, because a pause set by an earlier pass of this same
                    // call must stop the loop.
                    if (_time.GetUtcNow() < _notBefore)
                        return;
                    var transport = _transport();
                    if (transport is null)
                        return;

                    // The flag is read once per pass. The queue is filtered and the transport is
                    // told with the same value, so both agree even if the user toggles it
                    // mid-flush.
                    bool optedOut = _optedOut();
                    if (optedOut) ApplyOptOut();
                    var batch = _queue.Peek(MaxBatch);
                    if (batch.Count == 0)
                        return;
                    byte[] raw = Serialize(InstallId, batch);
                    // Halving repeats until the uncompressed JSON fits or one event is left; a
                    // single oversized event is still sent. Example: 500 events at 2,000 KiB
                    // become 250 at about 1,000 KiB, then 125 at about 500 KiB.
                    while (raw.Length > MaxBatchBytes && batch.Count > 1)
                    {
                        batch = batch.Take(batch.Count / 2).ToList();
                        raw = Serialize(InstallId, batch);
                    }
                    AnalyticsSendResult res;
                    try
                    {
                        res = await transport(Gzip(raw), optedOut, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        // A transport that throws counts as status 0, which Decide sends to
                        // Backoff and which is logged as offline.
                        res = new AnalyticsSendResult(0, null);
                    }

                    // Read the clock once more: the pause must start from the moment of the answer,
                    // not from the moment of writing.
                    var now = _time.GetUtcNow();
                    var action = Decide(res.Status);
                    LogStatus(res.Status, action);
                    switch (action)
                    {
                        case BatchAction.Sent:
                            // A batch that was halved for size is always below MaxBatch, so it
                            // ends this call as well.
                            _queue.Remove(batch);
                            _failures = 0;
                            if (batch.Count < MaxBatch) // a full batch was still behind it: the second request may go
                                return;
                            break;

                        case BatchAction.RetryAfter:
                            TimeSpan pause = res.RetryAfter ?? DefaultRetryAfter;
                            // The pause is held between 5 seconds and 6 hours. A Retry-After of 2
                            // seconds becomes 5, and a missing one becomes 60.
                            _notBefore = now + TimeSpan.FromTicks(Math.Clamp(
                                pause.Ticks, TimeSpan.FromSeconds(5).Ticks, TimeSpan.FromHours(6).Ticks));
                            return;

                        case BatchAction.DropAndPause:
                            _queue.Remove(batch);
                            _notBefore = now + RouteMissingPause;
                            return;

                        case BatchAction.Drop:
                            _queue.Remove(batch);
                            return;

                        default:
                            // The cap of 10 keeps the power of two bounded. Example: failures 1, 2
                            // and 3 wait 30, 60 and 120 seconds; at 6 the 960 seconds exceed the
                            // 15-minute ceiling, so every later failure waits 15 minutes.
                            _failures = Math.Min(_failures + 1, 10);
                            var back = TimeSpan.FromSeconds(30.0 * Math.Pow(2, _failures - 1));
                            _notBefore = now + (back > MaxBackoff ? MaxBackoff : back);
                            return;
                    }
                }
            }
            finally
            {
                // Whatever the outcome, the remaining queue is on disk afterwards.
                if (_queuePath is not null) _queue.Save(_queuePath);
                _flushLock.Release();
            }
        }

        // Only a *transition* of the status code is logged — the same code again is silence; never
        // a URL, an envelope or a response body. Not at warning level: a refused upload is not a
        // reason to classify a launcher session as a fault.
        private int _lastLogged = -1;

        private void LogStatus(int status, BatchAction action)
        {
            // Exchange stores the new code and reads the old one in one step. The initial -1 makes
            // sure the first answer is always logged.
            if (Interlocked.Exchange(ref _lastLogged, status) == status)
                return;
            if (action == BatchAction.Sent)
                LauncherLog.Info("Usage statistics: upload works");
            else
                LauncherLog.Info($"Usage statistics: upload answered " +
                    $"{(status == 0 ? "nothing (offline)" : status.ToString(System.Globalization.CultureInfo.InvariantCulture))}; {action}");
        }

        // Shutdown must not hang the launcher: flush once with a hard timeout, then write the rest
        // to disk and stop.
        public async Task ShutdownAsync(TimeSpan timeout)
        {
            // The timer is stopped first so no new timer flush starts during shutdown.
            _timer?.Dispose();
            _timer = null;
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                // WaitAsync bounds the wait even if the flush does not honour the token. If a
                // timer flush holds the lock, this flush returns at once.
                await FlushAsync(cts.Token).WaitAsync(timeout);
            }
            catch (Exception e) when (e is TimeoutException or OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                LauncherLog.Warn($"Usage statistics: final upload failed ({e.GetType().Name})");
            }
            // Saved again here because a timed-out flush may not have reached its own save.
            if (_queuePath is not null)
                _queue.Save(_queuePath);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    // The process-wide reporting entry point.
    //
    // A single shared slot: the host installs the client into it, and until then every `Track`
    // does nothing.
    public static class Telemetry
    {
        private static AnalyticsClient? _client;

        public static AnalyticsClient? Client => Volatile.Read(ref _client);

        public static void Install(AnalyticsClient client) => Volatile.Write(ref _client, client);

        public static void Track(TelemetryEvent e)
        {
            try
            {
                Client?.Track(e);
            }
            catch (Exception ex)
            {
                // Reporting never throws into the caller.
                LauncherLog.Warn($"Usage statistics: event not queued ({ex.GetType().Name})");
            }
        }

        // The caller does not build the event while there is no client. A builder which returns a
        // name outside the catalogue is refused by `Track(TelemetryEvent)` as usual; one which
        // throws loses its event instead of reaching the caller.
        public static void Track(Func<TelemetryEvent> build)
        {
            if (Client is null)
                return;
            try
            {
                Track(build());
            }
            catch (Exception ex)
            {
                LauncherLog.Warn($"Usage statistics: event not built ({ex.GetType().Name})");
            }
        }

        // The screen the next client event belongs to.
        public static string Screen { get; set; } = "login";
    }
}
