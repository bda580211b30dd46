// Stand-in for Microsoft sign-in (device code and token grants), Xbox Live user authentication, XSTS and the
// Minecraft services (login_with_xbox, entitlements, profile) (section 3), served under /ms, /xbl, /xsts and
// /mc. A device code is approved by a GET of its verification page. The entitlements answer lists no owned item
// unless a test's own in-process call (MarkOwner) marked the account; nothing else can.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core.Auth;

namespace VelriVio.StandIn;

/// <summary>A Microsoft account of the stand-in and its Minecraft Java profile (uuid without dashes, name),
/// or none yet.</summary>
public sealed record MicrosoftAccount(string Login, string? ProfileUuid, string? ProfileName)
{
    /// <summary>The Xbox user hash.</summary>
    public string Uhs => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Login)))[..16];
}

public sealed class MicrosoftServices(StandInServer server)
{
    /// <summary>steve and alex have Java profiles; newcomer has none yet.</summary>
    public static IReadOnlyList<MicrosoftAccount> Accounts { get; } =
    [
        new("steve", "4f6a0c2e9b7d4e15a3c8d6f0b2e4a7c9", "Steve_VV"),
        new("alex", "9e1b3d5f7a2c4e6089bdf1a3c5e7a9b1", "Alex_VV"),
        new("newcomer", null, null),
    ];

    private sealed class DeviceGrant(string userCode, string clientId)
    {
        public string UserCode { get; } = userCode;
        public string ClientId { get; } = clientId;
        public DateTimeOffset Expires { get; } = DateTimeOffset.UtcNow.AddMinutes(15);
        public string? ApprovedLogin { get; set; }
    }

    /// <summary>An issued token: its kind (ms, ms-refresh, xbl, xsts, mc), account and expiry.</summary>
    private sealed record Issued(string Kind, string Login, DateTimeOffset Expires);

    private static readonly JsonSerializerOptions Exact = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceGrant> _grants = [];
    private readonly Dictionary<string, Issued> _tokens = [];
    private readonly HashSet<string> _owners = [];

    /// <summary>The library's endpoint settings pointed at this stand-in.</summary>
    public MicrosoftAuthEndpoints Endpoints => EndpointsAt(server.BaseUri);

    /// <summary>The library's endpoint settings pointed at a stand-in listening at <paramref name="baseUri"/>.</summary>
    public static MicrosoftAuthEndpoints EndpointsAt(Uri baseUri)
    {
        string Url(string path) => new Uri(baseUri, path).ToString();
        return new()
        {
            DeviceCode = Url("ms/devicecode"),
            Token = Url("ms/token"),
            XboxUser = Url("xbl/user/authenticate"),
            Xsts = Url("xsts/authorize"),
            MinecraftLogin = Url("mc/authentication/login_with_xbox"),
            Entitlements = Url("mc/entitlements/mcstore"),
            Profile = Url("mc/minecraft/profile"),
        };
    }

    /// <summary>Tests only, in-process: the account with this login, profile name or profile uuid owns the game
    /// from now on.</summary>
    public void MarkOwner(string profileUuidOrName)
    {
        var account = Accounts.FirstOrDefault(a => string.Equals(a.Login, profileUuidOrName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.ProfileName, profileUuidOrName, StringComparison.OrdinalIgnoreCase)
            || (Guid.TryParse(profileUuidOrName, out var g) && Guid.TryParse(a.ProfileUuid, out var p) && g == p))
            ?? throw new ArgumentException("No such account or profile: " + profileUuidOrName);
        lock (_gate) _owners.Add(account.Login);
    }

    /// <summary>Tests only, in-process: a Minecraft access token for <paramref name="login"/>, as the end of its
    /// sign-in chain would hand out.</summary>
    public string IssueMinecraftToken(string login) => Issue("mc", Accounts.Single(a => a.Login == login).Login, TimeSpan.FromDays(1));

    /// <summary>The Minecraft profile (uuid without dashes, name) behind a Minecraft access token,
    /// or null for a token it did not issue. BuildsApi uses it to verify an account link.</summary>
    public (string Uuid, string Name)? ProfileOf(string minecraftAccessToken) =>
        Holder("mc", minecraftAccessToken) is { ProfileUuid: { } uuid, ProfileName: { } name } ? (uuid, name) : null;

    /// <summary>Whether the account behind a Minecraft access token owns the game (see <see cref="MarkOwner"/>).</summary>
    public bool Owns(string minecraftAccessToken)
    {
        lock (_gate) return Holder("mc", minecraftAccessToken) is { } account && _owners.Contains(account.Login);
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/ms/devicecode", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["client_id"])) return OAuthError("invalid_request");
            if (!form["scope"].ToString().Split(' ').Contains("XboxLive.signin")) return OAuthError("invalid_scope");
            var deviceCode = Token();
            var userCode = string.Concat(Enumerable.Range(0, 8).Select(_ => "BCDFGHJKLMNPQRSTVWXZ"[RandomNumberGenerator.GetInt32(20)]));
            lock (_gate) _grants[deviceCode] = new DeviceGrant(userCode, form["client_id"]!);
            var uri = new Uri(server.BaseUri, "ms/link").ToString();
            return Json(new
            {
                user_code = userCode, device_code = deviceCode, verification_uri = uri, expires_in = 900, interval = 5,
                message = $"To sign in, open {uri} and enter the code {userCode}.",
            });
        });
        // The verification page: the player (account=steve by default) enters the code and approves.
        app.MapGet("/ms/link", (string? code, string? account) =>
        {
            var login = account ?? "steve";
            if (Accounts.All(a => a.Login != login)) return OAuthError("unknown_account");
            lock (_gate)
            {
                var grant = _grants.Values.FirstOrDefault(g => string.Equals(g.UserCode, code, StringComparison.OrdinalIgnoreCase)
                    && g.Expires > DateTimeOffset.UtcNow);
                if (grant is null) return OAuthError("invalid_code");
                grant.ApprovedLogin = login;
            }
            return Json(new { approved = true, account = login });
        });
        app.MapPost("/ms/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            lock (_gate)
            {
                switch (form["grant_type"].ToString())
                {
                    case "urn:ietf:params:oauth:grant-type:device_code":
                        if (!_grants.TryGetValue(form["device_code"].ToString(), out var grant) || grant.ClientId != form["client_id"])
                            return OAuthError("invalid_grant");
                        if (grant.Expires < DateTimeOffset.UtcNow) return OAuthError("expired_token");
                        if (grant.ApprovedLogin is null) return OAuthError("authorization_pending");
                        _grants.Remove(form["device_code"].ToString());
                        return TokenPair(grant.ApprovedLogin);
                    case "refresh_token":
                        // Rotation: a refresh token works once.
                        var refresh = form["refresh_token"].ToString();
                        if (!_tokens.Remove(refresh, out var old) || old.Kind != "ms-refresh") return OAuthError("invalid_grant");
                        return TokenPair(old.Login);
                    default:
                        return OAuthError("unsupported_grant_type");
                }
            }
        });
        app.MapPost("/xbl/user/authenticate", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx);
            var ticket = Str(body, "Properties", "RpsTicket");
            return ticket?.StartsWith("d=") == true && Holder("ms", ticket[2..]) is { } a
                ? XboxToken("xbl", a)
                : Results.Json(new { XErr = 2148916227L, Message = "Invalid ticket" }, Exact, statusCode: 401);
        });
        app.MapPost("/xsts/authorize", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx);
            var userToken = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("Properties", out var p)
                && p.TryGetProperty("UserTokens", out var t) && t.ValueKind == JsonValueKind.Array && t.GetArrayLength() > 0
                    ? t[0].GetString() : null;
            if (Str(body, "RelyingParty") != "rp://api.minecraftservices.com/")
                return Results.Json(new { XErr = 2148916227L, Message = "Unknown relying party" }, Exact, statusCode: 400);
            return userToken is not null && Holder("xbl", userToken) is { } a
                ? XboxToken("xsts", a)
                : Results.Json(new { XErr = 2148916227L, Message = "Invalid user token" }, Exact, statusCode: 401);
        });
        app.MapPost("/mc/authentication/login_with_xbox", async (HttpContext ctx) =>
        {
            // "XBL3.0 x=<uhs>;<xsts token>": the XSTS token must be one it issued, for that user hash.
            var identity = Str(await ReadJson(ctx), "identityToken") ?? "";
            var parts = identity.StartsWith("XBL3.0 x=") ? identity[9..].Split(';', 2) : [];
            if (parts.Length != 2 || Holder("xsts", parts[1]) is not { } a || a.Uhs != parts[0])
                return Results.Json(new { error = "UNAUTHORIZED", errorMessage = "Invalid identity token" }, Exact, statusCode: 401);
            return Json(new { username = a.Uhs, access_token = Issue("mc", a.Login, TimeSpan.FromDays(1)), token_type = "Bearer", expires_in = 86400 });
        });
        app.MapGet("/mc/entitlements/mcstore", (HttpContext ctx) =>
        {
            if (Bearer(ctx) is not { } a) return McUnauthorized();
            bool owner;
            lock (_gate) owner = _owners.Contains(a.Login);
            return Json(new { items = owner ? new[] { new { name = "product_minecraft" }, new { name = "game_minecraft" } } : [] });
        });
        app.MapGet("/mc/minecraft/profile", (HttpContext ctx) => Bearer(ctx) switch
        {
            null => McUnauthorized(),
            { ProfileUuid: null } => Results.Json(new { path = "/minecraft/profile", errorType = "NOT_FOUND", error = "NOT_FOUND" }, Exact, statusCode: 404),
            var a => Json(new { id = a.ProfileUuid, name = a.ProfileName, skins = Array.Empty<object>(), capes = Array.Empty<object>() }),
        });
    }

    // ---- helpers

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private string Issue(string kind, string login, TimeSpan life)
    {
        var token = Token();
        lock (_gate) _tokens[token] = new Issued(kind, login, DateTimeOffset.UtcNow + life);
        return token;
    }

    /// <summary>The account an unexpired token of <paramref name="kind"/> was issued to.</summary>
    private MicrosoftAccount? Holder(string kind, string token)
    {
        lock (_gate)
            return _tokens.TryGetValue(token, out var t) && t.Kind == kind && t.Expires > DateTimeOffset.UtcNow
                ? Accounts.Single(a => a.Login == t.Login) : null;
    }

    private MicrosoftAccount? Bearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? Holder("mc", h[7..]) : null;

    private IResult TokenPair(string login) => Json(new
    {
        token_type = "Bearer", scope = "XboxLive.signin offline_access", expires_in = 3600,
        access_token = Issue("ms", login, TimeSpan.FromHours(1)),
        refresh_token = Issue("ms-refresh", login, TimeSpan.FromDays(90)),
    });

    private IResult XboxToken(string kind, MicrosoftAccount a) => Json(new
    {
        IssueInstant = DateTimeOffset.UtcNow, NotAfter = DateTimeOffset.UtcNow.AddHours(16),
        Token = Issue(kind, a.Login, TimeSpan.FromHours(16)),
        DisplayClaims = new { xui = new[] { new { uhs = a.Uhs } } },
    });

    private static IResult Json(object value) => Results.Json(value, Exact);

    private static IResult OAuthError(string error) => Results.Json(new { error, error_description = error.Replace('_', ' ') }, Exact, statusCode: 400);

    private static IResult McUnauthorized() => Results.Json(new { error = "UNAUTHORIZED" }, Exact, statusCode: 401);

    private static async Task<JsonElement> ReadJson(HttpContext ctx)
    {
        try { return await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
        catch (JsonException) { return default; }
    }

    private static string? Str(JsonElement e, params string[] path)
    {
        foreach (var p in path)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null;
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }
}
