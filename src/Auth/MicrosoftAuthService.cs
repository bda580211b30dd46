/*
 * Signs a player in through the Microsoft device-code flow, or silently through a stored refresh
 * token, then runs the Xbox Live, XSTS and Minecraft services chain to build a MinecraftSession,
 * and re-checks that session before launch. StartDeviceCodeAsync must run before
 * CompleteDeviceCodeAsync, and both it and TrySilentAsync finish in FinishAsync, which stores the
 * rotated refresh token and the serialized session in the secret store and keeps the session in
 * _session. TrySilentAsync serves the cached session while more than SessionMargin of it remains,
 * and otherwise trades the refresh token for a new chain. ValidateForLaunchAsync probes
 * entitlements and profile with the session token and falls back to TrySilentAsync when Minecraft
 * services answer 401 or 403. Every secret-store call goes through SafeGet, SafeSet or SafeDelete,
 * so store failures are logged and absorbed and at worst force a new device code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Auth;

/// <summary>
/// Microsoft OAuth Device Code sign-in to a Minecraft: Java Edition launch session.
/// Chain: Microsoft OAuth device code
/// (scope XboxLive.signin offline_access) -> Xbox Live authentication ->
/// XSTS -> Minecraft services login (XBL3.0) -> Java Edition entitlements ->
/// Minecraft profile. The OAuth refresh token is stored in the secret store so
/// later launches restart silently, without a new code, while it stays valid.
/// </summary>
public sealed class MicrosoftAuthService
{
    /// <summary>
    /// Sent as client_id in the device-code, polling and refresh requests unless the constructor is
    /// given another value.
    /// </summary>
    public const string DefaultClientId = "f2efccde-23a2-4056-a2ec-a1da04a87410";
    /// <summary>
    /// Sent with the device-code request and with the first refresh attempt; in OAuth the
    /// offline_access scope is what asks for a refresh token in the token response.
    /// </summary>
    public const string Scope = "XboxLive.signin offline_access";
    /// <summary>
    /// Secret-store key holding the raw Microsoft refresh token, written by FinishAsync and deleted
    /// on invalid_grant or sign-out.
    /// </summary>
    public const string RefreshKey = "microsoft-refresh-token";
    /// <summary>
    /// Secret-store key holding the JSON-serialized MinecraftSession, written by FinishAsync and by
    /// the rename step in ValidateForLaunchAsync, and read back by CachedSession.
    /// </summary>
    public const string SessionKey = "minecraft-session";
    /// <summary>
    /// Minimum lifetime a cached session must still have to be reused: with 25 minutes left
    /// CachedSession discards it and forces a refresh, with 31 minutes left it is returned as is.
    /// </summary>
    public static readonly TimeSpan SessionMargin = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly ISecretStore _secrets;
    private readonly MicrosoftAuthEndpoints _ep;
    private readonly string _clientId;
    /// <summary>
    /// Wait between device-code polls; the default Task.Delay throws when the token is cancelled,
    /// which ends the polling loop.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// No constructor parameter sets this, so it always reads UtcNow; only CachedSession's expiry
    /// test and the log in TrySilentAsync use it.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// In-memory session: null until CachedSession loads it from the store or FinishAsync builds
    /// one; SignOut, DropMinecraftSession and the expiry check in CachedSession set it back to
    /// null.
    /// </summary>
    private MinecraftSession _session;

    public MicrosoftAuthService(
        HttpClient http,
        ISecretStore secrets,
        MicrosoftAuthEndpoints endpoints = null,
        string clientId = DefaultClientId,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        _http = http;
        _secrets = secrets;
        _clientId = clientId;
        // Without endpoints the default MicrosoftAuthEndpoints object supplies every URL used
        // below.
        _ep = endpoints ?? new MicrosoftAuthEndpoints();
        // Default delay forwards the cancellation token, so cancelling during a poll wait stops
        // CompleteDeviceCodeAsync at once.
        _delay = delay ?? ((t, c) => Task.Delay(t, c));
        _now = () => DateTimeOffset.UtcNow;
    }

    /// <summary>A sign-in is stored, so a later <see cref="TrySilentAsync"/> can restart silently.</summary>
    public bool HasStoredLogin => _session != null
        || SafeGet(RefreshKey) != null || SafeGet(SessionKey) != null;

    /// <summary>Forget the sign-in (logout): refresh token, cached Minecraft session and in-memory session.</summary>
    public void SignOut()
    {
        _session = null;
        // Deleting the refresh token is what separates this from DropMinecraftSession: afterwards
        // TrySilentAsync returns null and only a new device code can sign in.
        SafeDelete(RefreshKey);
        SafeDelete(SessionKey);
    }

    /// <summary>
    /// Drop only the cached Minecraft session (token + profile), keeping the Microsoft
    /// refresh token, so the next <see cref="TrySilentAsync"/> rebuilds a fresh one.
    /// </summary>
    public void DropMinecraftSession()
    {
        // RefreshKey is kept, so the next TrySilentAsync misses the cache and goes straight to the
        // refresh-token path.
        _session = null;
        SafeDelete(SessionKey);
    }

    /// <summary>
    /// Verify a session just before the game is launched: the access token is checked
    /// against Minecraft services (entitlements and profile). If Minecraft services reject
    /// the token, the whole chain is rebuilt with the stored refresh token (silent, no code);
    /// if that fails too, null is returned. "Minecraft is not owned by this account" and
    /// "no Java profile" are the only fail-fast errors; a rejected token is handled here
    /// by refreshing and never warned about.
    /// </summary>
    public async Task<MinecraftSession> ValidateForLaunchAsync(
        MinecraftSession session, CancellationToken ct = default)
    {
        // Entitlements answer 401 or 403 for a token that Minecraft services no longer accept.
        using (var entReq = Bearer(HttpMethod.Get, _ep.Entitlements, session.AccessToken))
        using (var entResp = await _http.SendAsync(entReq, ct))
        {
            // A rejected token is not an error here: the chain is rebuilt from the refresh token,
            // and the result is null when that token is missing or no longer valid.
            if (entResp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || entResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return await TryRebuildAfterRejectionAsync((int)entResp.StatusCode, ct);
            // Server errors raise MicrosoftUnavailableException instead of AuthException, and the
            // stored session is left untouched.
            if ((int)entResp.StatusCode >= 500)
                throw new MicrosoftUnavailableException((int)entResp.StatusCode);
            // Any other failure, for example 400 or 429, becomes a plain AuthException, again
            // without dropping the stored session.
            if (!entResp.IsSuccessStatusCode)
            {
                LauncherLog.Warn($"Microsoft: launch check: licence check failed (entitlements HTTP {(int)entResp.StatusCode})");
                throw new AuthException($"Entitlement check failed ({(int)entResp.StatusCode})");
            }
            // Ownership means an items array holding an entry named product_minecraft or
            // game_minecraft; a missing items property, a non-array value or an empty array all
            // count as not owned.
            var ent = JsonDocument.Parse(await entResp.Content.ReadAsStringAsync(ct)).RootElement;
            if (!(ent.TryGetProperty("items", out var items)
                && items.ValueKind == JsonValueKind.Array
                && items.EnumerateArray().Any(i => i.TryGetProperty("name", out var n)
                    && (n.GetString() == "product_minecraft" || n.GetString() == "game_minecraft"))))
            {
                // Not bought: the session is dropped.
                LauncherLog.Warn("Microsoft: launch check: Minecraft: Java Edition is NOT owned by this account");
                // Only the Minecraft session is dropped; the refresh token stays, so a later
                // TrySilentAsync runs the whole chain and its own licence check again.
                DropMinecraftSession();
                throw new MinecraftNotOwnedException();
            }
        }

        // Profile: same rejection rule; 404 means no Java profile.
        var profReq = Bearer(HttpMethod.Get, _ep.Profile, session.AccessToken);
        // The request and response are both disposed when this block ends, including on the early
        // returns and throws.
        using (profReq)
        using (var profResp = await _http.SendAsync(profReq, ct))
        {
            // Same rejection rule as for entitlements: 401 or 403 triggers the silent rebuild.
            if (profResp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || profResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return await TryRebuildAfterRejectionAsync((int)profResp.StatusCode, ct);
            // 404 is tested before the 5xx and generic checks, so a missing Java profile always
            // ends in MinecraftNoProfileException and a dropped session.
            if (profResp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                LauncherLog.Warn("Microsoft: launch check: no Java profile on this account (HTTP 404)");
                DropMinecraftSession();
                throw new MinecraftNoProfileException();
            }
            // As with entitlements, a server error keeps the session and raises the outage
            // exception.
            if ((int)profResp.StatusCode >= 500)
                throw new MicrosoftUnavailableException((int)profResp.StatusCode);
            if (!profResp.IsSuccessStatusCode)
            {
                LauncherLog.Warn($"Microsoft: launch check: profile request failed (HTTP {(int)profResp.StatusCode})");
                throw new AuthException($"Minecraft profile request failed ({(int)profResp.StatusCode})");
            }
            // The profile body supplies the id compared below and the current profile name.
            var prof = JsonDocument.Parse(await profResp.Content.ReadAsStringAsync(ct)).RootElement;

            // A token that belongs to another profile must ask for sign-in again.
            var id = prof.TryGetProperty("id", out var p0) ? p0.GetString() : null;
            var name = prof.TryGetProperty("name", out var p1) ? p1.GetString() : null;
            // Comparing parsed Guids lets a hyphenated and an unhyphenated form of one value
            // match, for example 1234abcd-0000-4000-8000-00000000abcd and
            // 1234abcd000040008000000000abcd; a missing or unparsable id on either side counts as
            // a mismatch.
            if (!Guid.TryParse(id, out var idG) || !Guid.TryParse(session.Uuid, out var uuidG)
                || idG != uuidG)
            {
                LauncherLog.Warn("Microsoft: launch check: the token belongs to another Minecraft profile; signing in again");
                // The response itself succeeded; the 200 passed here only appears in the warning
                // logged by TryRebuildAfterRejectionAsync.
                return await TryRebuildAfterRejectionAsync(200, ct);
            }
            // Profile names can change: take the current one.
            if (name is { Length: > 0 } && name != session.Username)
            {
                // The name is replaced only when the profile returns a non-empty name that differs
                // from the stored one.
                LauncherLog.Info($"Microsoft: launch check: profile name is now {name} (was {session.Username})");
                // MinecraftSession is a record, so with builds a new session that keeps token,
                // Uuid and expiry and carries the new name.
                session = session with { Username = name };
                // Memory and store are both updated, so the next TrySilentAsync returns the
                // renamed session.
                _session = session;
                SafeSet(SessionKey, JsonSerializer.Serialize(session));
            }
            // Reached only when entitlements and profile both succeeded and the profile id matched
            // the session Uuid.
            LauncherLog.Info("Microsoft: launch check OK for " + session.Username + " (token accepted, Java Edition owned)");
            return session;
        }
    }

    /// <summary>
    /// Rejection recovery: this session was rejected with an HTTP status: rebuild the
    /// chain once from the stored Microsoft refresh token (silent, no code). If the
    /// refresh fails too, null is returned.
    /// </summary>
    async Task<MinecraftSession> TryRebuildAfterRejectionAsync(int status, CancellationToken ct)
    {
        // The status only feeds this log line; the same path serves 401, 403 and the
        // profile-mismatch case.
        LauncherLog.Warn($"Microsoft: launch check: Minecraft services rejected the stored token (HTTP {status}); refreshing the sign-in");
        // The session must be dropped first: it may still be inside SessionMargin, and
        // TrySilentAsync would otherwise hand the same rejected token straight back.
        DropMinecraftSession();
        // Null here means the refresh failed too and the caller needs a new device code; a 5xx
        // during the refresh propagates as MicrosoftUnavailableException.
        return await TrySilentAsync(ct);
    }

    // ---------------------------------------------------------------- login

    public async Task<DeviceCode> StartDeviceCodeAsync(CancellationToken ct = default)
    {
        // Only client_id and scope are posted; the response, read below into DeviceCode, carries
        // the code to show the player and the polling settings.
        var resp = await _http.PostAsync(_ep.DeviceCode, Form(
            ("client_id", _clientId), ("scope", Scope)), ct);
        using (resp)
        {
            // A failed request throws before any body is read, so no partial DeviceCode is
            // returned.
            if (!resp.IsSuccessStatusCode)
            {
                LauncherLog.Warn($"Microsoft: device code request failed (HTTP {(int)resp.StatusCode})");
                throw new AuthException($"Microsoft device-code request failed ({(int)resp.StatusCode})");
            }
            // A JSON null body deserializes to null and is turned into an AuthException.
            var dc = await resp.Content.ReadFromJsonAsync<DeviceCode>(Json.Options, ct)
                ?? throw new AuthException("Microsoft returned no device code");
            LauncherLog.Info($"Microsoft: device code issued (expires in {dc.ExpiresIn}s, poll every {dc.Interval}s)");
            return dc;
        }
    }

    /// <summary>Poll the token endpoint until the player confirms the code, then build the session.</summary>
    public async Task<MinecraftSession> CompleteDeviceCodeAsync(
        DeviceCode code, CancellationToken ct = default)
    {
        // The interval is floored at one second, so an Interval of 0 or less still polls once per
        // second rather than back to back.
        var interval = Math.Max(1, code.Interval);
        // The deadline runs from when this method is called, not from when the code was issued:
        // with ExpiresIn 900 polling stops 15 minutes after this call.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(code.ExpiresIn);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The wait comes before every request, including the first, so the first poll is one
            // interval after the call.
            await _delay(TimeSpan.FromSeconds(interval), ct);
            using var resp = await _http.PostAsync(_ep.Token, Form(
                ("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                ("client_id", _clientId),
                ("device_code", code.DeviceCodeValue)), ct);
            // The body is parsed as JSON whether or not the status succeeded, because both token
            // and error responses are JSON objects.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (resp.IsSuccessStatusCode)
            {
                LauncherLog.Info("Microsoft: device code confirmed, token received (new sign-in)");
                // FinishAsync receives the whole token response and takes the access and refresh
                // tokens from it.
                return await FinishAsync(root, "device code", ct);
            }
            var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
            switch (error)
            {
                // The player has not confirmed yet: the loop waits another interval and polls
                // again.
                case "authorization_pending": continue;
                // Each slow_down adds five seconds for the rest of the loop: an interval of 5
                // becomes 10, then 15.
                case "slow_down": interval += 5; continue;
                // Declining or expiry ends polling at once; any other error code falls to default
                // and throws too.
                case "authorization_declined":
                    LauncherLog.Warn("Microsoft: device code sign-in declined by the player");
                    throw new AuthException("Sign-in was declined.");
                case "expired_token":
                    LauncherLog.Warn("Microsoft: device code expired before it was confirmed");
                    throw new DeviceCodeExpiredException();
                default:
                    // The AADSTS codes are used only for the log line; the exception text carries
                    // the error code or, without one, the HTTP status.
                    var (_, aads) = TokenError(root);
                    LauncherLog.Warn($"Microsoft: device code token request failed (HTTP {(int)resp.StatusCode}, error={error ?? "-"}, AADSTS={aads ?? "-"})");
                    throw new AuthException("Microsoft sign-in failed: " + (error ?? resp.StatusCode.ToString()));
            }
        }
        // The deadline passed while the code was still pending, reported the same way as
        // expired_token.
        LauncherLog.Warn("Microsoft: device code expired before it was confirmed");
        throw new DeviceCodeExpiredException();
    }

    /// <summary>
    /// Non-interactive start: reuse the cached Minecraft session, otherwise refresh the
    /// Microsoft token with the stored refresh token and finish the Xbox chain. Returns
    /// null when a device code login is needed.
    /// </summary>
    public async Task<MinecraftSession> TrySilentAsync(CancellationToken ct = default)
    {
        // The cached session is tried first and needs no network call.
        var cached = CachedSession();
        if (cached != null)
        {
            // The remaining minutes are truncated by the int cast, so 31.9 minutes is logged as
            // 31.
            LauncherLog.Info($"Microsoft: using the stored Minecraft session of {cached.Username} (valid for {(int)(cached.ExpiresAt - _now()).TotalMinutes} more min)");
            return cached;
        }
        // With no refresh token stored, or an unreadable store, null tells the caller to start a
        // device code.
        var rt = SafeGet(RefreshKey);
        if (rt == null)
        {
            LauncherLog.Info("Microsoft: no stored sign-in, the device code is needed");
            return null;
        }
        LauncherLog.Info("Microsoft: refreshing the sign-in with the stored refresh token");
        // Try with scope first; if Azure rejects the scope on refresh, once without it.
        foreach (var withScope in new[] { true, false })
        {
            // The first pass sends scope and the second omits it; the two bodies differ only in
            // that field.
            var body = withScope
                ? Form(("grant_type", "refresh_token"), ("client_id", _clientId),
                       ("refresh_token", rt), ("scope", Scope))
                : Form(("grant_type", "refresh_token"), ("client_id", _clientId), ("refresh_token", rt));
            // Each pass sends its own request and disposes its response at the end of the pass.
            using var resp = await _http.PostAsync(_ep.Token, body, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            // A success goes straight through FinishAsync, which also replaces the stored refresh
            // token with the one just issued.
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(raw);
                LauncherLog.Info("Microsoft: token received with the stored refresh token (no device code needed)");
                return await FinishAsync(doc.RootElement, "refresh token", ct);
            }
            // Error and AADSTS codes are parsed from the raw body only for the warning; unparsable
            // bodies give dashes in the log.
            var status = (int)resp.StatusCode;
            var (err, aad) = TokenError(raw);
            LauncherLog.Warn($"Microsoft: refresh rejected (HTTP {status}, error={err ?? "-"}, AADSTS={aad ?? "-"}, scope={(withScope ? "yes" : "no")})");
            // A server error keeps the refresh token, so a later attempt can still sign in
            // silently.
            if (status >= 500)
                throw new MicrosoftUnavailableException(status);
            // invalid_grant is the only error that deletes the refresh token; the next
            // TrySilentAsync then returns null without a network call.
            if (err == "invalid_grant")
            {
                LauncherLog.Info("Microsoft: the stored refresh token is no longer valid, the device code is needed");
                SafeDelete(RefreshKey);
                return null;
            }
            // Only on the first pass: invalid_scope or invalid_request retries once without scope.
            if (withScope && (err == "invalid_scope" || err == "invalid_request"))
                continue;
            // Any other rejection, such as a 401 or a second-pass failure, returns null but keeps
            // the refresh token.
            return null;
        }
        return null;
    }

    /// <summary>
    /// Loads the session from the store at most while _session is null, then keeps it only if it is
    /// still usable.
    /// </summary>
    MinecraftSession CachedSession()
    {
        if (_session == null)
        {
            var raw = SafeGet(SessionKey);
            if (raw != null)
            {
                // An unreadable stored session is deleted, so the next call does not parse it
                // again.
                try { _session = JsonSerializer.Deserialize<MinecraftSession>(raw); }
                catch (JsonException) { SafeDelete(SessionKey); }
            }
        }
        // Usable means more than SessionMargin left and a non-empty access token: a session
        // expiring 29 minutes from now is rejected even though its token still works.
        if (_session is { ExpiresAt: var exp } s
            && exp - _now() > SessionMargin && !string.IsNullOrEmpty(s.AccessToken))
            return s;
        // An unusable session is cleared from memory and store together, so later calls skip
        // straight to the refresh path.
        if (_session != null) { _session = null; SafeDelete(SessionKey); }
        return null;
    }

    /// <summary>
    /// Error code and AADSTS codes of an OAuth error response body, for local logging only (never any token).
    /// Parse failures yield (null, null).
    /// </summary>
    static (string err, string aads) TokenError(string body)
    {
        // Invalid JSON throws JsonException, which is turned into (null, null) just like an
        // unparsable error object.
        try
        {
            return TokenError(JsonDocument.Parse(body).RootElement);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Works on an already parsed element; CompleteDeviceCodeAsync calls this form directly with
    /// its parsed body.
    /// </summary>
    static (string err, string aads) TokenError(JsonElement root)
    {
        try
        {
            // Arrays, strings and other non-object roots carry no error fields and give (null,
            // null).
            if (root.ValueKind != JsonValueKind.Object)
                return (null, null);
            // GetString throws InvalidOperationException when error is not a string, which the
            // catch below turns into (null, null).
            var err = root.TryGetProperty("error", out var erEl) ? erEl.GetString() : null;
            // The codes are joined in order with commas: an error_codes array [1, 2] becomes
            // "1,2".
            var aads = root.TryGetProperty("error_codes", out var ecEl) && ecEl.ValueKind == JsonValueKind.Array
                ? string.Join(",", ecEl.EnumerateArray().Select(x => x.ToString()))
                : null;
            return (err, aads);
        }
        catch (InvalidOperationException)
        {
            return (null, null);
        }
    }

    // ---------------------------------------------------------------- secret store

    // Secret store access never kills a login: losing the refresh token only forces a
    // fresh device code (no rethrow, no plaintext fallback).
    string SafeGet(string key)
    {
        // Any failure reads as a missing key, so an unreadable store behaves like having no
        // sign-in.
        try { return _secrets.Get(key); }
        catch (Exception ex)
        {
            LauncherLog.Warn($"Secret store read failed ({key}): {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>
    /// A failed write is only logged: the caller still gets its session, but the next start may
    /// need a new sign-in.
    /// </summary>
    void SafeSet(string key, string value)
    {
        try { _secrets.Set(key, value); }
        catch (Exception ex)
        {
            LauncherLog.Warn($"Secret store write failed ({key}): {ex.GetType().Name} {ex.Message}");
        }
    }

    void SafeDelete(string key)
    {
        // A failed delete is only logged, so the key may still hold its old value afterwards.
        try { _secrets.Delete(key); }
        catch (Exception ex)
        {
            LauncherLog.Warn($"Secret store delete failed ({key}): {ex.GetType().Name}");
        }
    }

    // ---------------------------------------------------------------- chain

    /// <summary>
    /// Given a Microsoft token response, run the Xbox chain: store the refresh token,
    /// XBL auth, XSTS, Minecraft login, entitlements, profile; store and cache the session.
    /// </summary>
    async Task<MinecraftSession> FinishAsync(
        JsonElement tokenResponse, string source, CancellationToken ct)
    {
        // GetProperty throws when access_token is missing, so a success response without it ends
        // the chain before anything is stored.
        var accessToken = tokenResponse.GetProperty("access_token").GetString();
        SecretRegistry.Add(new[] { accessToken, tokenResponse.TryGetProperty("refresh_token", out var rt0) ? rt0.GetString() : null });
        // Refresh rotation: always keep the latest token the server issued.
        if (tokenResponse.TryGetProperty("refresh_token", out var rt)
            && rt.GetString() is { Length: > 0 } newRefresh)
            SafeSet(RefreshKey, newRefresh);
        else
            LauncherLog.Warn("Microsoft: token response has no refresh token (the next start needs the device code)");

        // Xbox Live authentication.
        var xblBody = new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + accessToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        };
        // The Xbox Live request carries the Microsoft access token inside RpsTicket.
        using var xblResp = await _http.PostAsync(_ep.XboxUser, JsonBody(xblBody), ct);
        var xblRaw = await xblResp.Content.ReadAsStringAsync(ct);
        if (!xblResp.IsSuccessStatusCode)
        {
            // XErr is read from the body when present, for the log only.
            LauncherLog.Warn($"Microsoft: Xbox Live (XBL) authentication failed (HTTP {(int)xblResp.StatusCode}, XErr={XErr(xblRaw)?.ToString() ?? "-"})");
            throw new AuthException($"Xbox Live authentication failed ({(int)xblResp.StatusCode})");
        }
        var xbl = JsonDocument.Parse(xblRaw).RootElement;
        // The XBL token is the input of the XSTS request below.
        var xblToken = xbl.GetProperty("Token").GetString();
        SecretRegistry.Add(new[] { xblToken });
        // The user hash from the first xui claim is kept for the XBL3.0 identity token built after
        // XSTS.
        var uhs = xbl.GetProperty("DisplayClaims").GetProperty("xui")[0].GetProperty("uhs").GetString();
        LauncherLog.Info("Microsoft: Xbox Live (XBL) authentication OK");

        // XSTS exchanges the XBL token for one addressed to the Minecraft services relying party.
        var xstsBody = new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xblToken } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        };
        // On failure XstsMessage turns a known XErr into a readable explanation for the player.
        using var xstsResp = await _http.PostAsync(_ep.Xsts, JsonBody(xstsBody), ct);
        var xstsRaw = await xstsResp.Content.ReadAsStringAsync(ct);
        if (!xstsResp.IsSuccessStatusCode)
        {
            LauncherLog.Warn($"Microsoft: XSTS authorization failed (HTTP {(int)xstsResp.StatusCode}, XErr={XErr(xstsRaw)?.ToString() ?? "-"}{XErrHint(XErr(xstsRaw))})");
            // Unknown or missing XErr codes fall back to a generic message.
            throw new AuthException(XstsMessage(xstsRaw));
        }
        var xsts = JsonDocument.Parse(xstsRaw).RootElement;
        var xstsToken = xsts.GetProperty("Token").GetString();
        SecretRegistry.Add(new[] { xstsToken });
        LauncherLog.Info("Microsoft: XSTS authorization OK");

        // The identity token joins the user hash and the XSTS token in the XBL3.0 form Minecraft
        // services expect.
        var mcBody = new { identityToken = $"XBL3.0 x={uhs};{xstsToken}" };
        using var mcResp = await _http.PostAsync(_ep.MinecraftLogin, JsonBody(mcBody), ct);
        var mcRaw = await mcResp.Content.ReadAsStringAsync(ct);
        // 403 gets its own exception type, separate from the generic login failure below.
        if (mcResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            LauncherLog.Warn("Microsoft: Minecraft services login refused (HTTP 403)");
            throw new MinecraftSignInRefusedException();
        }
        if (!mcResp.IsSuccessStatusCode)
        {
            LauncherLog.Warn($"Microsoft: Minecraft services login failed (HTTP {(int)mcResp.StatusCode})");
            throw new AuthException($"Minecraft login failed ({(int)mcResp.StatusCode})");
        }
        var mc = JsonDocument.Parse(mcRaw).RootElement;
        var mcToken = mc.GetProperty("access_token").GetString();
        SecretRegistry.Add(new[] { mcToken });
        // Expiry comes from expires_in, or 86400 seconds when absent: with 86400 CachedSession
        // reuses the session for 23.5 hours, given the 30-minute margin.
        var expires = DateTimeOffset.UtcNow.AddSeconds(mc.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 86400);
        LauncherLog.Info("Microsoft: Minecraft services login OK");

        // Licence check (entitlements), then the Minecraft profile (name + uuid).
        using (var entReq = Bearer(HttpMethod.Get, _ep.Entitlements, mcToken))
        using (var entResp = await _http.SendAsync(entReq, ct))
        {
            // Unlike the launch check, every failure here, including 401, 403 and 5xx, becomes
            // AuthException.
            if (!entResp.IsSuccessStatusCode)
            {
                LauncherLog.Warn($"Microsoft: Minecraft licence check failed (entitlements HTTP {(int)entResp.StatusCode})");
                throw new AuthException($"Entitlement check failed ({(int)entResp.StatusCode})");
            }
            var ent = JsonDocument.Parse(await entResp.Content.ReadAsStringAsync(ct)).RootElement;
            // No ownership entry means failure, but the refresh token stored at the start stays,
            // so the next silent start runs the chain again.
            bool owns = ent.TryGetProperty("items", out var items) && items.EnumerateArray().Any(i =>
                i.TryGetProperty("name", out var n) &&
                (n.GetString() == "product_minecraft" || n.GetString() == "game_minecraft"));
            if (!owns)
            {
                LauncherLog.Warn("Microsoft: Minecraft licence check: Minecraft: Java Edition is NOT owned by this account");
                throw new MinecraftNotOwnedException();
            }
            LauncherLog.Info("Microsoft: Minecraft licence check: Minecraft: Java Edition owned");
        }

        // Same profile request as the launch check, but sent with the freshly issued token.
        var profReq = Bearer(HttpMethod.Get, _ep.Profile, mcToken);
        using (profReq)
        using (var profResp = await _http.SendAsync(profReq, ct))
        {
            if (profResp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                LauncherLog.Warn("Microsoft: Minecraft profile not found (HTTP 404, no Java profile on this account)");
                // No session is stored for an account without a Java profile.
                throw new MinecraftNoProfileException();
            }
            if (!profResp.IsSuccessStatusCode)
            {
                LauncherLog.Warn($"Microsoft: Minecraft profile request failed (HTTP {(int)profResp.StatusCode})");
                throw new AuthException($"Minecraft profile request failed ({(int)profResp.StatusCode})");
            }
            var prof = JsonDocument.Parse(await profResp.Content.ReadAsStringAsync(ct)).RootElement;
            // The profile id becomes the session Uuid that ValidateForLaunchAsync later compares
            // against.
            var session = new MinecraftSession(
                prof.GetProperty("name").GetString(),
                prof.GetProperty("id").GetString(),
                mcToken,
                expires);
            LauncherLog.Info("Microsoft: Minecraft profile fetched: " + session.Username);

            // The session is kept in memory and persisted before returning, so TrySilentAsync can
            // reuse it on the next start.
            _session = session;
            SafeSet(SessionKey, JsonSerializer.Serialize(session));
            LauncherLog.Info($"Microsoft: signed in as {session.Username} via {source}, session stored");
            return session;
        }
    }

    /// <summary>
    /// Returns null for a non-JSON body, a non-object root, a missing XErr or a value that does not
    /// fit a long.
    /// </summary>
    static long? XErr(string body)
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("XErr", out var x) && x.TryGetInt64(out var v)
                ? v : null;
        }
        catch (JsonException) { return null; }
    }

    // Short log hint for the known XSTS error codes.
    static string XErrHint(long? xerr) => xerr switch
    {
        2148916233L => ", no Xbox profile",
        2148916235L => ", Xbox Live not available in the region",
        2148916236L or 2148916237L => ", adult verification required",
        2148916238L => ", child account",
        _ => ""
    };

    /// <summary>
    /// Builds the exception text shown when XSTS fails; unknown codes are reported as a number.
    /// </summary>
    static string XstsMessage(string body)
    {
        // XErr codes from the public Xbox error list (2148916233..2148916238).
        var xerr = XErr(body);
        if (xerr == null)
            return "Xbox authorization failed.";
        var code = xerr.Value;
        return code switch
        {
            2148916233L => "This Microsoft account has no Xbox profile. Create one at xbox.com and retry.",
            2148916235L => "Xbox Live is not available in your country/region.",
            2148916236L or 2148916237L => "Adult verification is required on this Microsoft account (Xbox).",
            2148916238L => "This is a child account; add it to a Microsoft family and allow online play.",
            _ => $"Xbox authorization failed (XErr {code})."
        };
    }

    /// <summary>
    /// Default serializer options keep the C# property names as written, so Properties,
    /// RelyingParty and identityToken go out with exactly that casing.
    /// </summary>
    static StringContent JsonBody(object o) =>
        new(JsonSerializer.Serialize(o), System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// Pairs are sent in the given order; FormUrlEncodedContent handles the URL encoding of keys
    /// and values.
    /// </summary>
    static FormUrlEncodedContent Form(params (string k, string v)[] kv) =>
        new(kv.Select(p => new KeyValuePair<string, string>(p.k, p.v)));

    /// <summary>
    /// The caller owns and disposes the returned request, as both callers do with using.
    /// </summary>
    static HttpRequestMessage Bearer(HttpMethod m, string url, string token)
    {
        var r = new HttpRequestMessage(m, url);
        r.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return r;
    }
}
