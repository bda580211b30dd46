// Stand-in for the backend API (section 1: sign-in with second factor and proof-of-work, sessions, account,
// worlds, status, news, skins, unlink requests, recall codes, privacy flag, crash reports, usage statistics,
// keys) and the website sign-in page (section 2). All state lives in memory; tokens are random strings it
// issues, remembers, rotates and revokes. Build manifests, launch authorizations and links are BuildsApi's.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using VelriVio.Launcher.Core;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Update;

namespace VelriVio.StandIn;

public sealed class BackendApi
{
    /// <summary>Failed sign-ins from one device before a login must carry a solved puzzle.</summary>
    public const int PowAfterFailures = 3;
    public const int PowDifficulty = 12;

    /// <summary>The server's page-size cap: small, so the three worlds take two cursor pages.</summary>
    public const int MaxPageSize = 2;

    /// <summary>Unlink requests allowed per rolling window, and the reason-length rule.</summary>
    public const int UnlinkPerWindow = 3, UnlinkWindowDays = 30, MinReason = 10, MaxReason = 1000;

    /// <summary>Recall codes and the hours of their reward window; a player away 30 days or more is eligible.</summary>
    public static readonly IReadOnlyDictionary<string, int> RecallCodes = new Dictionary<string, int> { ["COMEBACK72"] = 72 };

    private readonly object _gate = new();
    private readonly Dictionary<string, BackendSession> _byAccess = [], _byRefresh = [];
    private readonly Dictionary<string, int> _failures = [];
    private readonly Dictionary<string, DateTimeOffset> _powChallenges = [];
    private readonly Dictionary<string, (string AccountId, string Challenge, DateTimeOffset Expires)> _siteCodes = [];
    private readonly Dictionary<string, List<UnlinkRequest>> _unlinks = [];
    private readonly Dictionary<string, RecallRedeemResult> _recallReplies = [];
    private readonly HashSet<string> _recalled = [];

    public BackendApi()
    {
        var bob = Account("bob");
        var alex = MicrosoftServices.Accounts.Single(a => a.Login == "alex");
        Links[bob.Id] = new MinecraftLink(alex.ProfileUuid!, alex.ProfileName!, true, "ga-bob", "linked", "microsoft");
    }

    /// <summary>alice and bob sign in with a password alone (bob is linked to the Minecraft profile Alex_VV);
    /// tess also asks for a second factor (TOTP, recovery code or e-mail code).</summary>
    public IReadOnlyList<StandInAccount> Accounts { get; } =
    [
        new("acc-alice", "alice", "alice-pass-1", "Alice", daysAway: 40),
        new("acc-bob", "bob", "bob-pass-1", "Bob", daysAway: 2),
        new("acc-tess", "tess", "tess-pass-1", "Tess", daysAway: 5)
        {
            TotpSecret = Encoding.ASCII.GetBytes("tess-totp-secret-0001"),
            RecoveryCodes = ["RCV-7Q2M-4K8P", "RCV-9D3F-1X6T"],
        },
    ];

    public StandInAccount Account(string login) => Accounts.Single(a => a.Login == login);

    /// <summary>The world catalog (Minecraft 1.21.1): vanilla, Fabric and NeoForge.</summary>
    public List<World> Worlds { get; } =
    [
        new("srv-vanilla", "vanilla", "Vanilla Meadows", "vanilla", null, 25565, "vanilla-1",
            "Plain survival, no mods.", "Звичайне виживання, без модів.") { PlayersOnline = 4 },
        new("srv-fabric", "fabric", "Fabric Hollow", "fabric", OfficialContent.FabricLoaderVersion, 25566, "fabric-1",
            "Light mods on Fabric.", "Легкі моди на Fabric.") { PlayersOnline = 7 },
        new("srv-neoforge", "neoforge", "NeoForge Deep", "neoforge", OfficialContent.NeoForgeVersion, 25567, "neoforge-1",
            "Big modpack on NeoForge.", "Велика збірка на NeoForge."),
    ];

    /// <summary>Minecraft links by account id (BuildsApi's <c>me/minecraft-link</c> adds to it).</summary>
    public ConcurrentDictionary<string, MinecraftLink> Links { get; } = [];

    /// <summary>The service-wide maintenance switch <c>launcher/status</c> reports (off).</summary>
    public LauncherMaintenance Maintenance { get; set; } = new(false, null, null, null);

    /// <summary>The api, auth and downloads states <c>launcher/status</c> reports (all up).</summary>
    public (string Api, string Auth, string Downloads) Services { get; set; } = ("up", "up", "up");

    /// <summary>The account signed in at the website, i.e. the one the sign-in page hands a code for.</summary>
    public string SiteLogin { get; set; } = "alice";

    public List<ReceivedCrashReport> CrashReports { get; } = [];
    public List<ReceivedAnalyticsBatch> AnalyticsBatches { get; } = [];

    /// <summary>The sessions alive now.</summary>
    public IReadOnlyList<BackendSession> Sessions { get { lock (_gate) return [.. _byAccess.Values]; } }

    /// <summary>Lets an access token run out, as 15 minutes would.</summary>
    public void ExpireAccessToken(string accessToken)
    {
        lock (_gate) _byAccess[accessToken].AccessExpires = DateTimeOffset.UtcNow.AddSeconds(-1);
    }

    /// <summary>The account id behind the request's bearer access token, or null when it carries no
    /// valid one. BuildsApi uses it for its bearer rows.</summary>
    public string? AccountOf(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate)
            return _byAccess.TryGetValue(auth[7..], out var s) && s.AccessExpires > DateTimeOffset.UtcNow ? s.AccountId : null;
    }

    /// <summary>A problem answer whose type ends in <c>:<paramref name="slug"/></c>.</summary>
    public static IResult Problem(HttpContext ctx, int status, string slug, string detail) => Results.Json(new
    {
        type = "urn:velrivio:problem:" + slug,
        title = ReasonPhrases.GetReasonPhrase(status),
        status,
        detail,
        correlationId = ctx.TraceIdentifier,
    }, Json.Options, "application/problem+json", status);

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1");
        MapAuth(api);
        MapAccount(api);
        MapWorlds(api);
        MapNews(api);
        MapUnlink(api);
        MapUploads(api);
        api.MapGet("keys", () => Ok(new KeysResponse([.. new[]
        {
            ("manifest", ManifestVerifier.Prefix), ("launcher-update", ManifestVerifier.UpdatePrefix),
            ("launcher-revocations", UpdateTrust.RevocationsPrefix),
        }.Select(r => new KeyInfo(StandInKey.KeyId, "ed25519", r.Item1, StandInKey.PublicKey, r.Item2, "active"))])));

        // Section 2: the page where the player (signed in at the site as SiteLogin) approves the launcher.
        app.MapGet("/launcher/sign-in", (HttpContext ctx, string? challenge, string? state, int? redirect_port) =>
        {
            if (challenge is not { Length: 43 } || string.IsNullOrEmpty(state) || redirect_port is not (> 0 and < 65536))
                return Problem(ctx, 400, "invalid-request", "challenge, state and redirect_port are required.");
            var code = Token();
            lock (_gate) _siteCodes[code] = (Account(SiteLogin).Id, challenge, DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Redirect($"http://127.0.0.1:{redirect_port}/callback?code={code}&state={Uri.EscapeDataString(state)}");
        });
    }

    private void MapAuth(RouteGroupBuilder api)
    {
        api.MapPost("auth/login", async (HttpContext ctx) =>
        {
            var body = await Read<LoginBody>(ctx);
            if (body is null) return Problem(ctx, 400, "invalid-request", "login and password are required.");
            var device = Device(ctx) ?? "";
            lock (_gate)
            {
                if (_failures.GetValueOrDefault(device) >= PowAfterFailures && !TakePow(body.Pow))
                    return Problem(ctx, 429, "pow-required", "Too many failed sign-ins: solve the puzzle from auth/pow.");
                var account = Accounts.FirstOrDefault(a => string.Equals(a.Login, body.Login, StringComparison.OrdinalIgnoreCase));
                var secondGiven = body.TotpCode ?? body.RecoveryCode ?? body.EmailCode;
                if (account is null || account.Password != body.Password
                    || (account.HasSecondFactor && secondGiven is not null && !account.TakeSecondFactor(body)))
                {
                    _failures[device] = _failures.GetValueOrDefault(device) + 1;
                    return Problem(ctx, 401, "invalid-credentials", "The login, password or code is wrong.");
                }
                _failures.Remove(device);
                if (account.HasSecondFactor && secondGiven is null)
                {
                    // Asking for the factor "mails" a fresh e-mail code.
                    account.EmailCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    return Ok(new { twoFactorRequired = true, method = "totp", methods = new[] { "totp", "recovery", "email" } });
                }
                return Ok(Issue(account.Id, Device(ctx)));
            }
        });
        api.MapGet("auth/pow", () =>
        {
            var challenge = Token();
            lock (_gate) _powChallenges[challenge] = DateTimeOffset.UtcNow.AddMinutes(5);
            return Ok(new PowChallenge(challenge, PowDifficulty));
        });
        api.MapPost("auth/launcher/token", async (HttpContext ctx) =>
        {
            var body = await Read<LauncherTokenBody>(ctx);
            lock (_gate)
            {
                // Single use: the code is gone whether or not the verifier matches.
                if (body?.Code is null || !_siteCodes.Remove(body.Code, out var issued) || issued.Expires < DateTimeOffset.UtcNow)
                    return Problem(ctx, 400, "invalid-code", "The sign-in code is unknown, used or expired.");
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(body.CodeVerifier ?? "")))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return challenge == issued.Challenge
                    ? Ok(Issue(issued.AccountId, Device(ctx)))
                    : Problem(ctx, 400, "invalid-code-verifier", "The code verifier does not match the challenge.");
            }
        });
        api.MapPost("auth/refresh", async (HttpContext ctx) =>
        {
            var body = await Read<RefreshRequest>(ctx);
            lock (_gate)
            {
                if (body?.RefreshToken is null || !_byRefresh.TryGetValue(body.RefreshToken, out var old))
                    return Problem(ctx, 401, "invalid-refresh-token", "The session has ended; sign in again.");
                Revoke(old);
                return Ok(Issue(old.AccountId, Device(ctx) ?? old.Device));
            }
        });
        api.MapPost("auth/logout", async (HttpContext ctx) =>
        {
            var body = await Read<RefreshRequest>(ctx);
            lock (_gate)
                if (body?.RefreshToken is not null && _byRefresh.TryGetValue(body.RefreshToken, out var s)) Revoke(s);
            return Ok(new { });
        });
    }

    private void MapAccount(RouteGroupBuilder api)
    {
        api.MapGet("me", (HttpContext ctx) => Caller(ctx) is { } a
            ? Ok(new Me(a.Login, a.DisplayName, a.Email, LinkOf(a)))
            : Unauthorized(ctx));
        api.MapGet("me/privacy", (HttpContext ctx) => Caller(ctx) is { } a
            ? Ok(new { analyticsOptOut = a.AnalyticsOptOut })
            : Unauthorized(ctx));
        api.MapPut("me/privacy", async (HttpContext ctx) =>
        {
            var body = await Read<JsonElement>(ctx);
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("analyticsOptOut", out var v)
                || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Problem(ctx, 400, "invalid-request", "analyticsOptOut must be true or false.");
            a.AnalyticsOptOut = v.GetBoolean();
            return Ok(new { analyticsOptOut = a.AnalyticsOptOut });
        });
        api.MapPost("me/recall/redeem", async (HttpContext ctx) =>
        {
            var body = await Read<JsonElement>(ctx);
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            var key = ctx.Request.Headers["Idempotency-Key"].ToString();
            if (key.Length == 0) return Problem(ctx, 400, "idempotency-key-required", "Send an Idempotency-Key.");
            var code = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("code", out var c) ? c.GetString() : null;
            lock (_gate)
            {
                // A replayed key answers what the first request got.
                if (_recallReplies.TryGetValue(a.Id + "|" + key, out var replay)) return Ok(replay);
                if (code is null || !RecallCodes.TryGetValue(code, out var hours))
                    return Problem(ctx, 404, "recall-code-unknown", "No such recall code.");
                var days = (int)(DateTimeOffset.UtcNow - a.LastPlayed).TotalDays;
                var result = _recalled.Contains(a.Id + "|" + code) ? new RecallRedeemResult("already-redeemed", false, days, hours)
                    : days >= 30 ? new RecallRedeemResult("granted", true, days, hours)
                    : new RecallRedeemResult("not-eligible", false, days, hours);
                if (result.Eligible) _recalled.Add(a.Id + "|" + code);
                return Ok(_recallReplies[a.Id + "|" + key] = result);
            }
        });
        api.MapGet("skins/{uuid}/skin.png", (HttpContext ctx, string uuid) =>
            Guid.TryParse(uuid, out var g) && Links.Values.Any(l => Guid.Parse(l.Uuid) == g)
                ? Results.Bytes(SkinPng(g), "image/png")
                : Problem(ctx, 404, "skin-not-found", "No linked profile has this uuid."));
    }

    private void MapWorlds(RouteGroupBuilder api)
    {
        api.MapGet("servers", (HttpContext ctx, int? limit, string? cursor) =>
        {
            if (Caller(ctx) is null) return Unauthorized(ctx);
            var size = Math.Clamp(limit ?? MaxPageSize, 1, MaxPageSize);
            var offset = 0;
            if (cursor is not null && !(int.TryParse(cursor, out offset) && offset >= 0))
                return Problem(ctx, 400, "invalid-cursor", "Unknown cursor.");
            var next = offset + size < Worlds.Count ? (offset + size).ToString() : null;
            return Ok(new Page<ServerInfo>([.. Worlds.Skip(offset).Take(size).Select(w => w.Info())], next));
        });
        api.MapGet("servers/status", () => Ok(new ServerStatusResponse(Worlds.Sum(w => w.Players),
            [.. Worlds.Select(w => new ServerStatusItem(w.Slug, w.Name, !w.Maintenance, w.Players, $"{w.Host}:{w.Port}", w.State))])));
        api.MapGet("launcher/status", () => Ok(new LauncherServiceStatus(DateTimeOffset.UtcNow, Services.Api, Services.Auth, Services.Downloads,
            [.. Worlds.Select(w => new LauncherStatusServer(w.Id, w.Slug, w.Slug, w.State, w.Players))], Maintenance)));
    }

    /// <summary>The news feed, newest first: (id, slug, English title, Ukrainian title, url, published).</summary>
    private static readonly (string Id, string Slug, string En, string Uk, string? Url, DateTimeOffset At)[] News =
    [
        ("n4", "neoforge-deep-opens", "NeoForge Deep opens", "NeoForge Deep відкрито", "https://velrivio.example/news/neoforge-deep-opens", DateTimeOffset.Parse("2025-06-01T10:00:00Z")),
        ("n3", "fabric-update", "Fabric Hollow updated", "Fabric Hollow оновлено", null, DateTimeOffset.Parse("2025-05-20T10:00:00Z")),
        ("n2", "summer-event", "Summer event", "Літня подія", "https://velrivio.example/news/summer-event", DateTimeOffset.Parse("2025-05-01T10:00:00Z")),
        ("n1", "welcome", "Welcome to VelriVio", "Вітаємо у VelriVio", null, DateTimeOffset.Parse("2025-04-01T10:00:00Z")),
    ];

    private void MapNews(RouteGroupBuilder api)
    {
        api.MapGet("news", (HttpContext ctx, string? lang, int? pageSize) =>
        {
            // The bearer is optional, but a dead one is refused so the launcher falls back to the public feed.
            if (ctx.Request.Headers.Authorization.Count > 0 && Caller(ctx) is null) return Unauthorized(ctx);
            return Ok(new NewsPage([.. News.Take(Math.Clamp(pageSize ?? 6, 1, 20)).Select(n =>
                new NewsItem(n.Id, n.Slug, lang == "uk" ? n.Uk : n.En, null, n.Url, n.At))]));
        });
        api.MapGet("me/news/unread", (HttpContext ctx) => Caller(ctx) is { } a ? Ok(Unread(a)) : Unauthorized(ctx));
        api.MapPost("me/news/seen", async (HttpContext ctx) =>
        {
            var body = await Read<NewsSeenBody>(ctx);
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            var at = Array.FindIndex(News, n => n.Id == body?.UpTo);
            if (at < 0) return Problem(ctx, 400, "unknown-news", "upTo names no news post.");
            // A read mark only moves forward.
            if (a.NewsReadUpTo is null || at < Array.FindIndex(News, n => n.Id == a.NewsReadUpTo)) a.NewsReadUpTo = News[at].Id;
            return Ok(Unread(a));
        });
    }

    private static NewsUnread Unread(StandInAccount a)
    {
        var read = Array.FindIndex(News, n => n.Id == a.NewsReadUpTo);
        return new NewsUnread(read < 0 ? News.Length : read, News[0].Id);
    }

    private void MapUnlink(RouteGroupBuilder api)
    {
        api.MapGet("me/minecraft/unlink-requests", (HttpContext ctx, int? limit) =>
        {
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            lock (_gate)
            {
                var list = UnlinksOf(a);
                var open = list.FirstOrDefault(r => r.Status == "open");
                var remaining = UnlinkPerWindow - InWindow(list).Count();
                var linked = Links.ContainsKey(a.Id);
                return Ok(new UnlinkRequests([.. Enumerable.Reverse(list).Take(limit ?? 20)], open, linked,
                    linked && open is null && remaining > 0,
                    new UnlinkLimits(UnlinkPerWindow, UnlinkWindowDays, remaining, MinReason, MaxReason)));
            }
        });
        api.MapPost("me/minecraft/unlink-requests", async (HttpContext ctx) =>
        {
            var reason = (await Read<UnlinkRequestBody>(ctx))?.Reason?.Trim() ?? "";
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            lock (_gate)
            {
                var list = UnlinksOf(a);
                if (reason.Length is < MinReason or > MaxReason)
                    return Problem(ctx, 400, "invalid-reason", $"The reason must be {MinReason} to {MaxReason} characters.");
                if (!Links.TryGetValue(a.Id, out var link))
                    return Problem(ctx, 404, "minecraft-not-linked", "No Minecraft account is linked.");
                if (list.Any(r => r.Status == "open"))
                    return Problem(ctx, 409, "unlink-request-open", "An unlink request is already open.");
                if (InWindow(list).OrderBy(r => r.CreatedAt).ToList() is { Count: >= UnlinkPerWindow } recent)
                {
                    // The window frees its next slot when the oldest request in it ages out.
                    var wait = recent[0].CreatedAt!.Value.AddDays(UnlinkWindowDays) - DateTimeOffset.UtcNow;
                    ctx.Response.Headers.RetryAfter = ((long)Math.Ceiling(wait.TotalSeconds)).ToString();
                    return Problem(ctx, 429, "unlink-rate-limited", "Too many unlink requests in this window.");
                }
                var request = new UnlinkRequest("ur-" + Token()[..12], "open", reason, DateTimeOffset.UtcNow, null, null,
                    new UnlinkMinecraft(link.Uuid, link.Name));
                list.Add(request);
                return Ok(request);
            }
        });
        api.MapDelete("me/minecraft/unlink-requests/{id}", (HttpContext ctx, string id) =>
        {
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            lock (_gate)
            {
                var list = UnlinksOf(a);
                var i = list.FindIndex(r => r.Id == id);
                if (i < 0) return Problem(ctx, 404, "unlink-request-not-found", "No such unlink request.");
                if (list[i].Status != "open") return Problem(ctx, 409, "unlink-request-closed", "The request is no longer open.");
                return Ok(list[i] = list[i] with { Status = "cancelled", DecidedAt = DateTimeOffset.UtcNow });
            }
        });
    }

    private List<UnlinkRequest> UnlinksOf(StandInAccount a) =>
        _unlinks.TryGetValue(a.Id, out var l) ? l : _unlinks[a.Id] = [];

    private static IEnumerable<UnlinkRequest> InWindow(List<UnlinkRequest> list) =>
        list.Where(r => r.CreatedAt > DateTimeOffset.UtcNow.AddDays(-UnlinkWindowDays));

    private void MapUploads(RouteGroupBuilder api)
    {
        api.MapPost("launcher/crash-reports", async (HttpContext ctx) =>
        {
            var report = await Read<CrashReportUpload>(ctx);
            if (Caller(ctx) is not { } a) return Unauthorized(ctx);
            if (string.IsNullOrEmpty(report?.Kind) || string.IsNullOrEmpty(report.Report) || report.Report.Length > 1_048_576)
                return Problem(ctx, 400, "invalid-crash-report", "kind and a report of at most 1 MiB are required.");
            var id = "cr-" + Token()[..12];
            lock (_gate) CrashReports.Add(new ReceivedCrashReport(id, a.Id, report));
            return Ok(new CrashReportCreated(id));
        });
        api.MapPost("launcher/analytics/events", async (HttpContext ctx) =>
        {
            var account = Caller(ctx)?.Id;
            if (ctx.Request.Headers.Authorization.Count > 0 && account is null) return Unauthorized(ctx);
            JsonElement batch;
            try
            {
                await using var body = ctx.Request.Headers.ContentEncoding.ToString() == "gzip"
                    ? new GZipStream(ctx.Request.Body, CompressionMode.Decompress, leaveOpen: true) : Stream.Null;
                batch = await JsonSerializer.DeserializeAsync<JsonElement>(body);
            }
            catch (Exception e) when (e is JsonException or InvalidDataException)
            {
                return Problem(ctx, 400, "invalid-batch", "The body is not gzip JSON.");
            }
            if (batch.ValueKind != JsonValueKind.Object || !batch.TryGetProperty("events", out var ev) || ev.ValueKind != JsonValueKind.Array)
                return Problem(ctx, 400, "invalid-batch", "The batch needs an events array.");
            lock (_gate)
                AnalyticsBatches.Add(new ReceivedAnalyticsBatch(account,
                    ctx.Request.Headers[BackendClient.AnalyticsOptOutHeader].ToString() == "1", batch));
            return Ok(new { }, 202);
        });
    }

    // ---- helpers

    private StandInAccount? Caller(HttpContext ctx) =>
        AccountOf(ctx.Request) is { } id ? Accounts.Single(a => a.Id == id) : null;

    private MinecraftLink? LinkOf(StandInAccount a) => Links.GetValueOrDefault(a.Id);

    private static string? Device(HttpContext ctx) =>
        ctx.Request.Headers["X-UC-Device"].ToString() is { Length: > 0 } d ? d : null;

    internal static IResult Unauthorized(HttpContext ctx) =>
        Problem(ctx, 401, "unauthorized", "A valid access token is required.");

    private static IResult Ok(object value, int status = 200) => Results.Json(value, Json.Options, statusCode: status);

    internal static async Task<T?> Read<T>(HttpContext ctx)
    {
        try { return await ctx.Request.ReadFromJsonAsync<T>(Json.Options); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return default; }
    }

    internal static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private TokenPair Issue(string accountId, string? device)
    {
        var s = new BackendSession(accountId, "at_" + Token(), "rt_" + Token(), device);
        _byAccess[s.AccessToken] = s;
        _byRefresh[s.RefreshToken] = s;
        return new TokenPair(s.AccessToken, s.RefreshToken);
    }

    private void Revoke(BackendSession s)
    {
        _byAccess.Remove(s.AccessToken);
        _byRefresh.Remove(s.RefreshToken);
    }

    /// <summary>An issued, unexpired challenge (used up here) whose SHA-256("challenge:nonce") starts with
    /// <see cref="PowDifficulty"/> zero bits.</summary>
    private bool TakePow(PowSolutionDto? pow)
    {
        if (pow is null || !_powChallenges.Remove(pow.Challenge, out var expires) || expires < DateTimeOffset.UtcNow) return false;
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(pow.Challenge + ":" + pow.Nonce));
        for (var bit = 0; bit < PowDifficulty; bit++)
            if ((h[bit / 8] & (0x80 >> (bit % 8))) != 0) return false;
        return true;
    }

    /// <summary>A 64x64 RGBA skin in one colour taken from the uuid, encoded as a real PNG.</summary>
    private static byte[] SkinPng(Guid uuid)
    {
        var c = uuid.ToByteArray();
        var raw = new byte[64 * 257];
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
                new[] { c[0], c[1], c[2], (byte)255 }.CopyTo(raw, y * 257 + 1 + x * 4);
        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [0, 0, 0, 64, 0, 0, 0, 64, 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        s.Write(BigEndian((uint)data.Length));
        s.Write(body);
        s.Write(BigEndian(~crc));
    }

    private static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
