// Stand-in for the backend's stored state (section 1): its accounts with their second factors, the world
// catalog, the sessions it issued, and what the launcher sent in (crash reports, usage-statistics batches).
using System.Security.Cryptography;
using System.Text.Json;
using VelriVio.Launcher.Core.Backend;

namespace VelriVio.StandIn;

/// <summary>An account the stand-in is started with. One with a <see cref="TotpSecret"/> asks for a second
/// factor: a TOTP code (RFC 6238, SHA-1, 6 digits, 30 s), one of its single-use <see cref="RecoveryCodes"/>, or
/// the code it last "mailed" (<see cref="EmailCode"/>).</summary>
public sealed class StandInAccount(string id, string login, string password, string displayName, int daysAway)
{
    public string Id { get; } = id;
    public string Login { get; } = login;
    public string Password { get; } = password;
    public string DisplayName { get; } = displayName;
    public string Email => Login + "@velrivio.example";

    /// <summary>When the player last played: the recall rule counts the days since.</summary>
    public DateTimeOffset LastPlayed { get; } = DateTimeOffset.UtcNow.AddDays(-daysAway);

    public byte[]? TotpSecret { get; init; }
    public List<string> RecoveryCodes { get; init; } = [];
    public string? EmailCode { get; set; }
    public bool AnalyticsOptOut { get; set; }

    /// <summary>The newest news post this account has read.</summary>
    public string? NewsReadUpTo { get; set; }

    public bool HasSecondFactor => TotpSecret is not null;

    /// <summary>The TOTP code for <paramref name="at"/>, as the player's authenticator app shows it.</summary>
    public static string Totp(byte[] secret, DateTimeOffset at)
    {
        var counter = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var h = HMACSHA1.HashData(secret, counter);
        var o = h[^1] & 0x0F;
        var bin = ((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    /// <summary>Checks the second factor a login carries; recovery and e-mail codes are used up.</summary>
    internal bool TakeSecondFactor(LoginBody body)
    {
        if (body.TotpCode is { } totp)
            return new[] { -30, 0, 30 }.Any(s => Totp(TotpSecret!, DateTimeOffset.UtcNow.AddSeconds(s)) == totp);
        if (body.RecoveryCode is { } rc) return RecoveryCodes.Remove(rc);
        if (body.EmailCode is { } ec && ec == EmailCode) { EmailCode = null; return true; }
        return false;
    }
}

/// <summary>A world of the catalog. <see cref="CurrentBuildId"/> and <see cref="Maintenance"/> are changed by a
/// test's in-process call (a replaced build, a world in maintenance); BuildsApi serves the builds.</summary>
public sealed class World(string id, string slug, string name, string loader, string? loaderVersion, int port,
    string buildId, string descriptionEn, string descriptionUk)
{
    public string Id { get; } = id;
    public string Slug { get; } = slug;
    public string Name { get; } = name;
    public string Loader { get; } = loader;
    public string? LoaderVersion { get; } = loaderVersion;
    public string MinecraftVersion => OfficialContent.MinecraftVersion;
    public string Host => "127.0.0.1";
    public int Port { get; } = port;
    public string CurrentBuildId { get; set; } = buildId;
    public DateTimeOffset BuildPublishedAt { get; set; } = DateTimeOffset.UtcNow.AddDays(-3);
    public bool Maintenance { get; set; }
    public int PlayersOnline { get; set; }

    /// <summary>The world as the catalog lists it.</summary>
    public ServerInfo Info() => new(Id, Slug, "minecraft", Name, Maintenance ? "maintenance" : "published", "public",
        new ServerEndpoint(Host, Port), CurrentBuildId, State, !Maintenance, Players, MinecraftVersion, Loader,
        LoaderVersion, JsonSerializer.SerializeToElement(new { en = descriptionEn, uk = descriptionUk }),
        Changelog: JsonSerializer.SerializeToElement(new { buildName = CurrentBuildId, publishedAt = BuildPublishedAt }));

    public string State => Maintenance ? "maintenance" : "online";
    public int Players => Maintenance ? 0 : PlayersOnline;
}

/// <summary>One issued token pair: the account, the device header of its sign-in, and the access token's
/// expiry (15 minutes).</summary>
public sealed record BackendSession(string AccountId, string AccessToken, string RefreshToken, string? Device)
{
    public DateTimeOffset AccessExpires { get; set; } = DateTimeOffset.UtcNow.AddMinutes(15);
}

/// <summary>A crash report as it arrived, with the account that sent it.</summary>
public sealed record ReceivedCrashReport(string Id, string AccountId, CrashReportUpload Report);

/// <summary>A usage-statistics batch as it arrived, decompressed: the account behind its bearer (if any), its
/// opt-out header, and the JSON body <c>{installId, events}</c>.</summary>
public sealed record ReceivedAnalyticsBatch(string? AccountId, bool OptedOut, JsonElement Batch);
