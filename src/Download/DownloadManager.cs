/*
 * Downloads a list of items into a base directory, each through a retry loop that resumes a
 * ".part" file with an HTTP Range request, checks size and SHA-256 or SHA-1, then moves it onto
 * the target. DownloadAllAsync validates every item first, then runs DownloadOneAsync in parallel,
 * sharing byte and file counters through Interlocked and reporting progress after each chunk and
 * each file. DownloadOneAsync calls FetchAsync once per attempt, sorts failures with IsRetryable
 * and waits per RetryDelay, which honours a server's Retry-After. An optional ambient
 * DownloadSession and its per-host stats hear about planning, bytes, retries, failures and
 * finished files.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace VelriVio.Launcher.Core.Download;

public sealed class DownloadManager
{
    private readonly HttpClient _http;
    private readonly DownloadOptions _opt;

    public DownloadManager(HttpClient http, DownloadOptions? options = null)
    {
        _http = http;
        _opt = options ?? new DownloadOptions();
    }

    public DownloadOptions Options => _opt;

    /// Downloads all items with bounded concurrency. Verifies hashes. Resumes partials.
    public async Task DownloadAllAsync(IReadOnlyList<DownloadItem> items, string baseDir, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // Validation runs before any directory is created, so one bad path or hash-less item fails
        // the whole batch with nothing written; the resolved path is discarded here and resolved
        // again in DownloadOneAsync.
        foreach (var it in items)
        {
            PathSafety.ResolveUnder(baseDir, it.RelativePath);
            if (it.Sha256 is null && it.Sha1 is null)
                throw new IntegrityException("No hash for " + it.RelativePath);
        }

        Directory.CreateDirectory(baseDir);
        DownloadSession.Current?.Plan(items, baseDir);
        // Items without a Size add zero here but still report their bytes, so bytesDone can end
        // above total when some sizes are unknown.
        var total = items.Sum(i => i.Size ?? 0);
        long bytesDone = 0;
        int filesDone = 0;

        void Report()
        {
            // The counters are read with Volatile and Interlocked because the per-item lambdas run
            // concurrently and call Report from several threads.
            progress?.Report(new DownloadProgress(Volatile.Read(ref filesDone), items.Count, Interlocked.Read(ref bytesDone), total));
        }

        var po = new ParallelOptions { MaxDegreeOfParallelism = DownloadOptions.ClampParallelism(_opt.Parallelism), CancellationToken = ct };
        await Parallel.ForEachAsync(items, po, async (item, token) =>
        {
            // Each chunk adds to the shared byte count; a retry passes a negative value that takes
            // back what the failed attempt reported.
            await DownloadOneAsync(item, baseDir, n => { Interlocked.Add(ref bytesDone, n); Report(); }, token);
            Interlocked.Increment(ref filesDone);
            Report();
        });
    }

    public async Task DownloadOneAsync(DownloadItem item, string baseDir, Action<long>? onBytes, CancellationToken ct)
    {
        string target = PathSafety.ResolveUnder(baseDir, item.RelativePath);
        string part = target + ".part";
        // A target already in place that verifies is counted done and not fetched. This comes
        // before the URL is parsed, so a file placed without one (a loader installer's library)
        // passes too.
        if (await VerifyAsync(target, item, ct))
        {
            // A file already verified still counts its full Size, so bytesDone reaches total
            // without any fetch.
            onBytes?.Invoke(item.Size ?? 0);
            return;
        }
        var uri = new Uri(item.Url);
        // A nested target (libraries/org/..., bin/java) gets its folder before the part file opens.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        var session = DownloadSession.Current;
        HostStats? host = session?.Host(uri);
        // Only items with a known size add to the session's tracked totals.
        bool tracked = item.Size is not null;
        // Holds everything this attempt has reported through onBytes, so the retry branch can
        // subtract exactly that amount.
        long reported = 0;
        long sessionDone = 0;

        Exception? last = null;
        for (int i = 1; i <= _opt.MaxAttempts; i++)
        {
            ct.ThrowIfCancellationRequested();
            long resumedAt = 0;
            long received = 0;

            // Called when the server accepts a resume or the part is already complete, so the
            // bytes already on disk count as progress once per attempt.
            void OnResumed(long offset)
            {
                resumedAt = offset;
                reported += offset;
                onBytes?.Invoke(offset);
            }

            void OnReceived(long n)
            {
                received += n;
                reported += n;
                onBytes?.Invoke(n);
                if (session is not null && host is not null)
                {
                    if (tracked)
                        sessionDone += n;
                    session.OnReceived(host, n, tracked);
                }
            }

            try
            {
                await FetchAsync(item, uri, part, OnResumed, OnReceived, host, ct);

                if (!await VerifyAsync(part, item, ct))
                {
                    File.Delete(part);
                    throw new IntegrityException("Hash mismatch for " + item.RelativePath);
                }
                // Overwrite replaces a target left in place that failed verification.
                File.Move(part, target, overwrite: true);
                session?.OnFileDone(host, session.IsPlanned(target));
                return;
            }
            catch (Exception ex) when (IsRetryable(ex) && i < _opt.MaxAttempts)
            {
                last = ex;
                // The filter sends only retryable errors on attempts before the last here. A
                // caller cancellation seen as TaskCanceledException also lands here, but
                // Task.Delay with the same token then throws and ends the loop.
                TimeSpan delay = RetryDelay(i, (ex as RetryAfterException)?.RetryAfter);
                _opt.Log?.Invoke($"retry {i}/{_opt.MaxAttempts} {item.RelativePath} [{uri.Host}]: {Describe(ex)}; waiting {delay.TotalSeconds:0.0}s");
                if (host is not null) session?.OnRetry(host);
                // The next attempt reports its resumed offset again.
                onBytes?.Invoke(-reported);
                reported = 0;
                await Task.Delay(delay, ct);
            }
            catch (Exception) when (host is not null && !ct.IsCancellationRequested)
            {
                // The last attempt, or an error that is not retried, fails the file on its host.
                session!.OnFailure(host);
                throw;
            }
        }

        // Reached only when MaxAttempts is below one, because the final attempt's exception
        // propagates out of the loop.
        throw new IOException($"Download failed ({item.RelativePath}): {last?.Message}");
    }

    /// <summary>
    /// Example: BaseDelay 1 s, attempt 3 gives 1000 × 2² = 4000 ms, capped by MaxDelay; jitter in
    /// [0,1] yields a delay between 2000 and 4000 ms. A positive Retry-After is used as is, capped
    /// at MaxDelay, with no jitter.
    /// </summary>
    public TimeSpan RetryDelay(int attempt, TimeSpan? retryAfter = null)
    {
        if (retryAfter is { } ra && ra > TimeSpan.Zero)
            return ra < _opt.MaxDelay ? ra : _opt.MaxDelay;
        double capped = Math.Min(_opt.MaxDelay.TotalMilliseconds, _opt.BaseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, attempt - 1)));
        // The Random option lets a fixed source replace Random.Shared; its value is clamped into
        // [0,1].
        double jitter = Math.Clamp((_opt.Random ?? Random.Shared.NextDouble)(), 0, 1);
        return TimeSpan.FromMilliseconds(capped / 2 + jitter * capped / 2);
    }

    /// <summary>
    /// Carries the server's requested wait from a 429 or 503 response up to RetryDelay; the status
    /// also reaches the base HttpRequestException.
    /// </summary>
    private sealed class RetryAfterException : HttpRequestException
    {
        public RetryAfterException(HttpStatusCode status, TimeSpan retryAfter)
            : base($"HTTP {(int)status}, retry after {retryAfter.TotalSeconds:0}s", null, status)
        {
            Status = status;
            RetryAfter = retryAfter;
        }

        public HttpStatusCode Status { get; }
        public TimeSpan RetryAfter { get; }
    }

    /// <summary>
    /// Log text gives the numeric HTTP status when the exception has one, otherwise the exception
    /// type name.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: { } code } => $"HTTP {(int)code}",
        RetryAfterException ra => $"HTTP {(int)ra.Status}",
        _ => ex.GetType().Name,
    };

    /// <summary>
    /// A null status means the request failed before any response. 5xx, 408 and 429 are retried,
    /// while other 4xx errors are not. An IntegrityException is retried because the bad data is
    /// discarded: a hash mismatch deletes the part, and an oversized part is deleted at the start
    /// of the next FetchAsync.
    /// </summary>
    private static bool IsRetryable(Exception ex) => ex switch
    {
        RetryAfterException => true,
        HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError } => true,
        HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests } => true,
        IOException => true,
        TaskCanceledException => true, // timeout
        TimeoutException => true,
        IntegrityException => true,    // re-download
        _ => false,
    };

    private async Task FetchAsync(DownloadItem item, Uri uri, string part, Action<long> onResumed, Action<long> onBytes, HostStats? host, CancellationToken ct)
    {
        // An absolute URL can carry a scheme from a tampered manifest.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new UnsafePathException("Refusing non-HTTPS download: " + uri.Scheme);
        // The length of a leftover part file is the resume offset; a missing part starts at zero.
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (item.Size is { } size && offset > size)
        {
            File.Delete(part);
            offset = 0;
        }
        // A part of exactly the expected size skips the request and counts as resumed. The
        // caller's hash check still decides whether it is kept.
        if (item.Size is { } done && offset == done && offset > 0)
        {
            onResumed(offset);
            return;
        }

        // Begin and End bracket the request for the host's stats, with End in the finally block so
        // it runs on every exit after Begin.
        host?.Begin();
        if (host is not null) Interlocked.Increment(ref host.Requests);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (offset > 0)
                req.Headers.Range = new RangeHeaderValue(offset, null);
            // Clearing request-level encodings avoids asking for a compressed body, whose bytes
            // would not match the hash or the Range offsets.
            req.Headers.AcceptEncoding.Clear();
            // Any stretch without data kills the attempt instead of hanging it.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(_opt.StallTimeout);
            HttpResponseMessage resp;
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed. The
                // filter tells a stall from a caller cancellation by checking which token fired.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && stall.IsCancellationRequested)
            {
                throw new DownloadStalledException($"No response from {uri.Host} within {_opt.StallTimeout.TotalSeconds:0} s");
            }
            using (resp)
            {
                // A 416 means the saved offset cannot be served, so the part is deleted and the
                // retryable IOException makes the next attempt start from zero.
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(part);
                    throw new IOException("Range not satisfiable, restarting");
                }
                // Without a Retry-After header, a 429 or 503 falls through to
                // EnsureSuccessStatusCode, whose exception carries the status and is retried with
                // normal backoff.
                if (resp.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                    && RetryAfter(resp) is { } wait)
                    throw new RetryAfterException(resp.StatusCode, wait);
                resp.EnsureSuccessStatusCode();

                // A server that ignores Range answers 200 with the full body, so the file is
                // recreated and the offset reset; only a 206 appends.
                bool append = offset > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (append)
                    onResumed(offset);
                else
                    offset = 0;

                var fs = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await using (fs)
                await using (var body = await resp.Content.ReadAsStreamAsync(ct))
                {
                    byte[] buf = new byte[81920];
                    long written = offset; // what is in the file now, so a too-long body is caught
                    for (int n; ; )
                    {
                        // Restarting the timer before each read makes StallTimeout a limit on idle
                        // time between reads, not on the whole download.
                        stall.CancelAfter(_opt.StallTimeout);
                        try
                        {
                            n = await body.ReadAsync(buf, stall.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested && stall.IsCancellationRequested)
                        {
                            throw new DownloadStalledException($"No data from {uri.Host} for {_opt.StallTimeout.TotalSeconds:0} s");
                        }
                        if (n == 0)
                            break;
                        await fs.WriteAsync(buf.AsMemory(0, n), ct);
                        written += n;
                        // Example: Size 1000, part 600, and the server sends 500 more bytes, so
                        // written reaches 1100 and throws. The next attempt finds the part longer
                        // than 1000 and deletes it.
                        if (item.Size is { } limit && written > limit)
                            throw new IntegrityException("Server sent more data than expected for " + item.RelativePath);
                        onBytes(n);
                    }
                }
                return;
            }
        }
        finally
        {
            host?.End();
        }

        // An HTTP-date already in the past yields one second, so the returned wait is never zero
        // or negative.
        static TimeSpan? RetryAfter(HttpResponseMessage resp)
        {
            var h = resp.Headers.RetryAfter;
            if (h is null)
                return null;
            if (h.Delta is { } d)
                return d;
            if (h.Date is { } date)
            {
                var dt = date - DateTimeOffset.UtcNow;
                return dt > TimeSpan.Zero ? dt : TimeSpan.FromSeconds(1);
            }
            return null;
        }
    }

    /// <summary>
    /// Size is compared before hashing so a wrong-length file is rejected without reading it.
    /// SHA-256 is used when present, else SHA-1. With both null the comparison is false, so the
    /// file never verifies.
    /// </summary>
    public static async Task<bool> VerifyAsync(string path, DownloadItem item, CancellationToken ct)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists)
            return false;
        if (item.Size is { } size && fi.Length != size)
            return false;
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        if (item.Sha256 is not null)
            return Hex(await SHA256.HashDataAsync(fs, ct)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
        return Hex(await SHA1.HashDataAsync(fs, ct)).Equals(item.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase hex; the comparisons above ignore case anyway.
    /// </summary>
    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
