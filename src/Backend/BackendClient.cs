using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core.Analytics;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>Thin client for the game-api. All methods return DTO records.</summary>
public sealed class BackendClient
{
    private readonly HttpClient _http;
    private readonly ITokenStore _tokens;
    private readonly string? _device;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    // Sent on analytics batches of an opted-out launcher.
    public const string AnalyticsOptOutHeader = "X-UC-Analytics-OptOut";

    /// <summary>
    /// 262144 bytes is 256 KiB. It bounds both the declared and the actual skin body size.
    /// </summary>
    public const int MaxSkinBytes = 262144;
    private static readonly byte[] PngMagic = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

    private static readonly TimeSpan RefreshLockWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RefreshLockPoll = TimeSpan.FromMilliseconds(100);

    // Opt-in cross-process refresh dedup: processes sharing the session file take this
    // file lock around a refresh so only one of them rotates the token pair.
    // Null (the default) = no lock.
    public static string? RefreshLockPath { get; set; }

    public BackendClient(HttpClient http, ITokenStore tokens, string? device = null)
    {
        if (http.BaseAddress is null) throw new ArgumentException("BaseAddress must be set", nameof(http));
        if (!http.BaseAddress.AbsolutePath.EndsWith('/'))
            http.BaseAddress = new Uri(http.BaseAddress + "/");
        _http = http;
        _tokens = tokens;
        // An empty device id is treated as none, so no blank X-UC-Device header is ever sent.
        _device = string.IsNullOrEmpty(device) ? null : device;
    }

    private void AddDevice(HttpRequestMessage req)
    {
        if (_device is not null)
            req.Headers.TryAddWithoutValidation("X-UC-Device", _device);
    }

    public static Uri NormalizeBase(string url)
    {
        var uri = new Uri(url.EndsWith('/') ? url : url + "/");
        // Plain HTTP is accepted only for loopback hosts, so credentials and tokens never go over
        // an unencrypted remote link.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new LauncherException("Backend URL must use HTTPS");
        return uri;
    }

    /// <summary>
    /// True only means a pair is stored. The access token may already be expired.
    /// </summary>
    public bool IsLoggedIn => _tokens.Tokens is not null;

    public async Task LoginAsync(string login, string password, CancellationToken ct = default)
    {
        var result = await LoginStepAsync(login, password, null, ct);
        // This overload never sends a second factor, so any account that needs one ends here.
        if (!result.Done) throw new LauncherException("A second factor is required for this account.");
    }

    public async Task<LoginResult> LoginStepAsync(string login, string password,
        SecondFactor? second, CancellationToken ct = default)
    {
        PowSolutionDto? pow = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var body = new LoginBody(login, password,
                TotpCode: second?.Kind == SecondFactorKind.Totp ? second.Code : null,
                RecoveryCode: second?.Kind == SecondFactorKind.Recovery ? second.Code : null,
                EmailCode: second?.Kind == SecondFactorKind.Email ? second.Code : null,
                Pow: pow);
            using var req = new HttpRequestMessage(HttpMethod.Post, "auth/login")
            {
                Content = JsonContent.Create(body, options: Json.Options)
            };
            AddDevice(req);
            using var resp = await _http.SendAsync(req, ct);

            // Only the first 429 can lead to a puzzle. A 429 on the retry, or one whose problem
            // type does not mention pow-required, is thrown below.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt == 0)
            {
                var problem = await TryReadProblemAsync(resp, ct);
                if (problem?.Type?.Contains("pow-required", StringComparison.Ordinal) == true)
                {
                    var challenge = await SendJsonAsync<PowChallenge>(HttpMethod.Get, "auth/pow",
                        null, auth: false, ct);
                    // The proof-of-work search runs on the thread pool so a CPU-bound solve does
                    // not hold the caller's thread. ct can stop it.
                    var nonce = await Task.Run(() => PowSolver.Solve(challenge.Challenge, challenge.Difficulty, ct), ct);
                    pow = new PowSolutionDto(challenge.Challenge, nonce);
                    continue;
                }
            }
            if (!resp.IsSuccessStatusCode)
                throw await ToExceptionAsync(resp, ct);

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // Not an error: the caller gets Done=false plus the advertised method(s), and no
            // tokens are stored. An absent "methods" gives an empty list.
            if (root.TryGetProperty("twoFactorRequired", out var tfa) && tfa.ValueKind == JsonValueKind.True)
            {
                var tfaMethod = root.TryGetProperty("method", out var tm) ? tm.GetString() : null;
                var tfaMethods = root.TryGetProperty("methods", out var tms) && tms.ValueKind == JsonValueKind.Array
                    ? tms.EnumerateArray().Select(x => x.GetString()!).ToList()
                    : new List<string>();
                return new LoginResult(false, tfaMethod, tfaMethods);
            }
            var pair = root.Deserialize<TokenPair>(Json.Options)
                ?? throw new LauncherException("Empty response from backend");
            // Tokens are stored only on a complete sign-in.
            _tokens.Tokens = pair;
            return LoginResult.Success;
        }
        throw new LauncherException("Sign-in is temporarily rate limited. Try again in a minute.");
    }

    public async Task ExchangeLauncherCodeAsync(string code, string verifier, CancellationToken ct = default)
    {
        var pair = await SendJsonAsync<TokenPair>(HttpMethod.Post, "auth/launcher/token",
            new LauncherTokenBody(code, verifier), auth: false, ct, device: true);
        // Both tokens must be present before anything is stored, so a half-empty pair never
        // replaces the session.
        if (string.IsNullOrEmpty(pair.AccessToken) || string.IsNullOrEmpty(pair.RefreshToken))
            throw new LauncherException("Empty response from backend");
        _tokens.Tokens = pair;
    }

    public async Task<NewsPage> GetNewsAsync(string lang, int pageSize = 6, CancellationToken ct = default)
    {
        var path = $"news?lang={Uri.EscapeDataString(lang)}&pageSize={pageSize}";
        // Signed out, the public feed is read directly.
        if (!IsLoggedIn) return await SendJsonAsync<NewsPage>(HttpMethod.Get, path, null, auth: false, ct);
        try
        {
            return await SendJsonAsync<NewsPage>(HttpMethod.Get, path, null, auth: true, ct);
        }
        catch (BackendException ex) when (ex.Status is 401 or 403)
        {
            // An expired/revoked session is not a news failure - fall back to the public feed.
        }
        catch (LauncherException ex) when (ex is not BackendException && !IsLoggedIn)
        {
            // The session died under the call (refresh failed and dropped the tokens) -
            // read the feed again with no session.
        }
        // Reached only after the signed-in read failed with 401/403, or after the session vanished
        // during the call.
        return await SendJsonAsync<NewsPage>(HttpMethod.Get, path, null, auth: false, ct);
    }

    // GET /me/news/unread for ?lang=. Returns null when the server has no such route
    // (404/405) rather than failing the panel refresh.
    public async Task<NewsUnread?> GetNewsUnreadAsync(string lang, CancellationToken ct = default)
    {
        try
        {
            return await SendJsonAsync<NewsUnread>(HttpMethod.Get,
                "me/news/unread?lang=" + Uri.EscapeDataString(lang), null, auth: true, ct);
        }
        catch (BackendException ex) when (ex.Status is 404 or 405)
        {
            return null;
        }
    }

    // POST /me/news/seen {upTo}. Returns the updated unread state so the panel redraws
    // from the server's answer, or null when the server has no such route; callers treat
    // null as "keep what the page says".
    public async Task<NewsUnread?> MarkNewsSeenAsync(string lang, string upTo, CancellationToken ct = default)
    {
        try
        {
            return await SendJsonAsync<NewsUnread>(HttpMethod.Post,
                "me/news/seen?lang=" + Uri.EscapeDataString(lang), new NewsSeenBody(upTo), auth: true, ct);
        }
        catch (BackendException ex) when (ex.Status is 404 or 405)
        {
            return null;
        }
    }

    /// <summary>
    /// The player's public skin (skins/{uuid}/skin.png) - null when the uuid does not
    /// parse, no skin exists (404) or the body is not a PNG within the size bound.
    /// The request carries no bearer.
    /// </summary>
    public async Task<byte[]?> GetSkinPngAsync(string minecraftUuid, CancellationToken ct = default)
    {
        if (!Guid.TryParse(minecraftUuid, out var uuid)) return null;
        // Formatting the parsed Guid with "D" yields only hex digits and hyphens, so the caller's
        // raw string never reaches the path. ResponseHeadersRead lets Content-Length be checked
        // before the body is read.
        using var resp = await _http.GetAsync($"skins/{uuid:D}/skin.png", HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct);
        // A missing Content-Length passes this check. The length test after reading still enforces
        // the bound.
        if (resp.Content.Headers.ContentLength is > MaxSkinBytes) return null;
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // The body must be longer than the 8-byte PNG signature alone, at most MaxSkinBytes, and
        // start with that signature.
        return bytes.Length > PngMagic.Length
               && bytes.Length <= MaxSkinBytes
               && bytes.AsSpan(0, PngMagic.Length).SequenceEqual(PngMagic) ? bytes : null;
    }

    public Task<ServerStatusResponse> GetServerStatusAsync(CancellationToken ct = default)
        => SendJsonAsync<ServerStatusResponse>(HttpMethod.Get, "servers/status", null, auth: false, ct);

    // GET /launcher/status -> the service's own state (normal / maintenance / broadcast).
    // null when the server does not support the endpoint - read as "no service event"
    // rather than failing boot.
    public async Task<LauncherServiceStatus?> GetLauncherStatusAsync(CancellationToken ct = default)
    {
        try
        {
            return await SendJsonAsync<LauncherServiceStatus>(
                HttpMethod.Get, "launcher/status", null, auth: false, ct);
        }
        catch (BackendException ex) when (ServiceHealth.IsUnsupported(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Any public signed document (e.g. the privacy policy) - verifying it is the
    /// caller's business, not the transport's.
    /// </summary>
    public Task<SignedManifest> GetSignedDocumentAsync(string path, bool auth = false,
        CancellationToken ct = default)
        => SendJsonAsync<SignedManifest>(HttpMethod.Get, path, null, auth, ct);

    /// <summary>
    /// Local only: the refresh token stays valid on the server. LogoutAsync also revokes it there.
    /// </summary>
    public void Logout() => _tokens.Tokens = null;

    /// <summary>
    /// Forgets the local session AND tells the backend to revoke the refresh token.
    /// Revocation is best-effort: an offline sign-out must still return, so any
    /// failure there is logged, never surfaced.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var pair = _tokens.Tokens;
        // The tokens are cleared before any network call. A failed, slow or cancelled revocation
        // therefore still leaves the launcher signed out.
        _tokens.Tokens = null;
        if (pair is null || string.IsNullOrEmpty(pair.RefreshToken)) return;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Revocation gets at most 5 s on top of the caller's own cancellation.
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            using var req = new HttpRequestMessage(HttpMethod.Post, "auth/logout")
            {
                Content = JsonContent.Create(new RefreshRequest(pair.RefreshToken), options: Json.Options)
            };
            using var resp = await _http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
                LauncherLog.Info($"Sign-out: the server answered {(int)resp.StatusCode}; the session is forgotten in the launcher");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            LauncherLog.Info($"Sign-out: the server could not revoke the session ({ex.GetType().Name}); it is forgotten in the launcher");
        }
    }

    public Task<Me> GetMeAsync(CancellationToken ct = default)
        => SendJsonAsync<Me>(HttpMethod.Get, "me", null, auth: true, ct);

    /// <summary>Follows the server's cursor pages (limit=200) until the whole catalog
    /// has arrived.</summary>
    public async Task<List<ServerInfo>> ListServersAsync(CancellationToken ct = default)
    {
        var all = new List<ServerInfo>();
        string? cursor = null;
        do
        {
            // The cursor is escaped because it is an opaque server string. Pages are requested
            // until NextCursor comes back null.
            var path = cursor is null ? "servers?limit=200" : "servers?limit=200&cursor=" + Uri.EscapeDataString(cursor);
            var page = await SendJsonAsync<Page<ServerInfo>>(HttpMethod.Get, path, null, auth: true, ct);
            all.AddRange(page.Items);
            cursor = page.NextCursor;
        } while (cursor is not null);
        return all;
    }

    public Task<SignedManifest> GetManifestAsync(string buildId, CancellationToken ct = default)
        => SendJsonAsync<SignedManifest>(HttpMethod.Get, $"builds/{Uri.EscapeDataString(buildId)}/manifest", null, auth: true, ct);

    /// <summary>
    /// Signing keys. There is no hardcoded fallback: a failure surfaces to the caller.
    /// </summary>
    public Task<KeysResponse> GetKeysAsync(CancellationToken ct = default)
        => SendJsonAsync<KeysResponse>(HttpMethod.Get, "keys", null, auth: false, ct);

    public Task<LaunchAuthorization> CreateLaunchAuthorizationAsync(LaunchAuthorizationRequest req, CancellationToken ct = default)
        => SendJsonAsync<LaunchAuthorization>(HttpMethod.Post, "launch-authorizations", req, auth: true, ct);

    public Task<MinecraftLink> LinkMinecraftAsync(LinkMinecraftRequest req, CancellationToken ct = default)
        => SendJsonAsync<MinecraftLink>(HttpMethod.Post, "me/minecraft-link", req, auth: true, ct);

    /// <summary>
    /// The caller's unlink requests (the launcher panel asks for 20). Returns null when
    /// the server does not know the receipts route, and the panel then hides its
    /// receipts line instead of failing boot.
    /// </summary>
    public async Task<UnlinkRequests?> GetUnlinkRequestsAsync(CancellationToken ct = default)
    {
        try
        {
            return await SendJsonAsync<UnlinkRequests>(HttpMethod.Get,
                "me/minecraft/unlink-requests?limit=20", null, auth: true, ct);
        }
        catch (BackendException ex) when (ex.Status is 404 or 405)
        {
            // An older backend answers 404 for the route or 405 for the method.
            return null;
        }
    }

    /// <summary>
    /// Leading and trailing whitespace in the reason is trimmed before sending.
    /// </summary>
    public Task<UnlinkRequest> CreateUnlinkRequestAsync(string reason, CancellationToken ct = default)
        => SendJsonAsync<UnlinkRequest>(HttpMethod.Post, "me/minecraft/unlink-requests",
            new UnlinkRequestBody(reason.Trim()), auth: true, ct);

    /// <summary>
    /// Cancels one of the caller's own pending requests.
    /// </summary>
    public Task<UnlinkRequest> CancelUnlinkRequestAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<UnlinkRequest>(HttpMethod.Delete,
            "me/minecraft/unlink-requests/" + Uri.EscapeDataString(id), null,
            auth: true, ct);

    // The grant is the server's call; the launcher only sends the trimmed, uppercased
    // code. Sent with an Idempotency-Key so a retried POST replays the original outcome.
    public Task<RecallRedeemResult> RedeemRecallAsync(string code, CancellationToken ct = default)
        => SendJsonAsync<RecallRedeemResult>(HttpMethod.Post, "me/recall/redeem",
            new { code = code.Trim().ToUpperInvariant(), source = "launcher" },
            auth: true, ct, idempotent: true);

    /// <summary>
    /// Uploads a crash report; the caller decides whether the user consented.
    /// </summary>
    public Task<CrashReportCreated> UploadCrashReportAsync(CrashReportUpload report, CancellationToken ct = default)
        => SendJsonAsync<CrashReportCreated>(HttpMethod.Post, "launcher/crash-reports", report, auth: true, ct);

    /// <summary>
    /// Uploads one gzip-compressed batch to the backend's launcher analytics route.
    /// Session auth is attached when present; if the server rejects it with 401 the
    /// batch is sent once more without a bearer. An opted-out launcher sends the
    /// opt-out header. The caller gets the status code and any Retry-After.
    /// </summary>
    public async Task<AnalyticsSendResult> PostAnalyticsAsync(
        byte[] gzipJson, bool optedOut, CancellationToken ct = default)
    {
        // Snapshot taken once. This path never refreshes: a 401 turns the second send anonymous
        // instead.
        string? access = _tokens.Tokens?.AccessToken;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "launcher/analytics/events");
            // The bytes are already gzip-compressed. Content-Encoding only declares that, and
            // nothing is compressed here.
            req.Content = new ByteArrayContent(gzipJson);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            req.Content.Headers.ContentEncoding.Add("gzip");
            if (optedOut) req.Headers.TryAddWithoutValidation(AnalyticsOptOutHeader, "1");
            if (access is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);

            using var resp = await _http.SendAsync(req, ct);
            // Retried only when a bearer was actually sent. An anonymous 401 is returned as is.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && access is not null && attempt == 0)
            {
                access = null; // the retry goes without a bearer
                continue;
            }
            return new AnalyticsSendResult((int)resp.StatusCode, RetryAfterOf(resp));
        }
        return new AnalyticsSendResult(401, null);
    }

    /// <summary>
    /// The signed-in account's opt-out value off <c>GET /me/privacy</c>; null when the
    /// server does not support the route (404/405) or the answer holds no boolean.
    /// </summary>
    public async Task<bool?> GetAnalyticsOptOutAsync(CancellationToken ct = default)
    {
        try
        {
            var root = await SendJsonAsync<JsonElement>(HttpMethod.Get, "me/privacy", null, auth: true, ct);
            return OptOutOf(root);
        }
        catch (BackendException ex) when (ex.Status is 404 or 405)
        {
            return null;
        }
    }

    public async Task<bool> SetAnalyticsOptOutAsync(bool value, CancellationToken ct = default)
    {
        var root = await SendJsonAsync<JsonElement>(HttpMethod.Put, "me/privacy",
            new { analyticsOptOut = value }, auth: true, ct);
        // The parsed server state is the source of truth. An unparseable response proves
        // nothing: keep the caller's value rather than inventing a local consent state.
        return OptOutOf(root) ?? value;
    }

    // Strict: only a JSON true/false in "analyticsOptOut" counts; any other shape
    // (missing field, string, null, object) yields null.
    private static bool? OptOutOf(JsonElement root)
        => root.ValueKind == JsonValueKind.Object
           && root.TryGetProperty("analyticsOptOut", out var el)
           && el.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? el.GetBoolean() : null;

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, bool auth,
        CancellationToken ct, bool idempotent = false, bool device = false)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A new request is built on every attempt because a sent HttpRequestMessage cannot be
            // sent again.
            using var req = new HttpRequestMessage(method, path);
            if (device) AddDevice(req);
            if (body is not null) req.Content = JsonContent.Create(body, options: Json.Options);
            // Each idempotent mutation carries a fresh key so the server can replay the
            // stored outcome of a request whose response was lost.
            if (idempotent) req.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
            // The bearer this attempt sent, so a refresh can tell whether another caller
            // already rotated the tokens.
            string? authUsed = null;
            if (auth)
            {
                // Read from the store on each attempt, so the retry after a successful refresh
                // carries the new access token.
                authUsed = _tokens.Tokens?.AccessToken
                           ?? throw new LauncherException("Not logged in");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authUsed);
            }

            using var resp = await _http.SendAsync(req, ct);
            // Only the first attempt may trigger a refresh. If the refresh fails, the original 401
            // is thrown as a BackendException.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && auth && attempt == 0
                && await TryRefreshAsync(authUsed, ct)) continue;
            if (!resp.IsSuccessStatusCode) throw await ToExceptionAsync(resp, ct);

            return await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct)
                   ?? throw new LauncherException("Empty response from backend");
        }
        throw new LauncherException("Unreachable retry loop");
    }

    // Single-flight refresh: compare-then-refresh under the lock. Callers racing on the
    // same expired pair all carry the stale access token; only the first one to take the
    // lock still sees it and calls the server, the rest see the fresh token and return true.
    private async Task<bool> TryRefreshAsync(string? staleAccess, CancellationToken ct)
    {
        // Taken before the try on purpose: a wait cancelled through ct throws here and never
        // reaches the Release in finally, so the semaphore is only released by a caller that holds
        // it.
        await _refreshLock.WaitAsync(ct);
        // Opt-in cross-process dedup: the file lock is taken INSIDE the in-process one, so a
        // second launcher process waits on the file (bounded) and the compare below picks up
        // the tokens the other process rotated.
        IDisposable? fileLock = null;
        try
        {
            // Null when no lock path is set or the file cannot be locked. The refresh then relies
            // on the in-process semaphore alone.
            fileLock = await AcquireRefreshFileLockAsync(ct);
            // With the file lock the current tokens must be read fresh from the store.
            var current = fileLock is null ? _tokens.Tokens : _tokens.Reload();
            // A null pair means the session was dropped meanwhile, for example by a failed refresh
            // in another caller. There is nothing to refresh, so the caller's 401 stands.
            if (current is null) return false;
            // If the stored access token differs from the one this caller sent, someone else
            // already rotated the pair. Return true so the caller retries with the stored token
            // without spending the refresh token a second time.
            if (current.AccessToken != staleAccess)
            {
                if (fileLock is not null)
                    LauncherLog.Info("Session: another launcher process had already refreshed it; using its tokens");
                return true;
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, "auth/refresh")
            {
                Content = JsonContent.Create(new RefreshRequest(current.RefreshToken), options: Json.Options)
            };
            AddDevice(req);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // A rejected refresh drops the whole pair. Later calls then see IsLoggedIn false
                // and fail with "Not logged in" rather than replaying a dead refresh token.
                _tokens.Tokens = null;
                return false;
            }

            var fresh = await resp.Content.ReadFromJsonAsync<TokenPair>(Json.Options, ct);
            if (fresh is null)
            {
                _tokens.Tokens = null;
                return false;
            }
            _tokens.Tokens = fresh;
            return true;
        }
        finally
        {
            _refreshLock.Release();
            if (fileLock is not null) fileLock.Dispose();
        }
    }

    // Null (no lock) on any filesystem refusal: the refresh then proceeds on the
    // in-process dedup alone.
    private static async Task<IDisposable?> AcquireRefreshFileLockAsync(CancellationToken ct)
    {
        var path = RefreshLockPath;
        if (path is null) return null;
        // With the 15 s wait and 100 ms poll this allows roughly 150 open attempts.
        var until = DateTime.UtcNow + RefreshLockWait;
        while (true)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The open handle is the lock. FileShare.None makes a second open of the same path
                // fail with IOException until this stream is disposed, even in another process.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(RefreshLockPoll, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Warn("Session refresh lock not available (" + ex.GetType().Name + "); refreshing without it");
                return null;
            }
        }
    }

    private static async Task<Problem?> TryReadProblemAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any failure to read or parse the body yields null, so error mapping never throws on a
        // non-JSON error page.
        try { return JsonSerializer.Deserialize<Problem>(await resp.Content.ReadAsStringAsync(ct), Json.Options); }
        catch { return null; }
    }

    private static async Task<BackendException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var problem = await TryReadProblemAsync(resp, ct);
        // Precedence is Detail, then Title, then a generic text such as "Backend returned 503".
        var message = problem?.Detail ?? problem?.Title ?? $"Backend returned {(int)resp.StatusCode}";
        return new BackendException((int)resp.StatusCode, message, problem?.CorrelationId, problem?.Type,
            RetryAfterOf(resp));
    }

    // RFC 9110's two shapes: delta-seconds or an HTTP-date; unparseable headers yield
    // null (which names no specific wait - the consumer falls back to its own schedule).
    private static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        // A negative delta is clamped to zero.
        if (ra?.Delta is { } delta) return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        if (ra?.Date is { } date)
        {
            // An HTTP-date 30 s in the future gives 30 s. A date already past gives zero.
            var left = date - DateTimeOffset.UtcNow;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }
        return null;
    }
}
