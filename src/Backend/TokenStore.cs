using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelriVio.Launcher.Core.Auth;

namespace VelriVio.Launcher.Core.Backend;

public sealed record ServerStatusItem(string Slug, string Name, bool Online, int PlayersOnline, string Endpoint, string State);

public sealed record ServerStatusResponse(int TotalOnline, List<ServerStatusItem> Servers);

// ---- Token storage ----
public interface ITokenStore
{
    TokenPair? Tokens { get; set; }
    /// <summary>Re-read the session from wherever it is persisted. The server may have rotated an
    /// opaque refresh token out from under this instance mid-session (e.g. the joinable-client and
    /// play-panel processes both holding the same store), so a pair-lost recovery must re-check the
    /// store rather than trust whatever tokens this instance last captured. Default: no refresh.</summary>
    TokenPair? Reload() => Tokens;
}

/// <summary>
/// Reload falls back to the interface default and just returns Tokens.
/// </summary>
public sealed class MemoryTokenStore : ITokenStore
{
    public TokenPair? Tokens { get; set; }
}

/// <summary>
/// Persists the VelriVio session as a JSON blob in the secret store, keyed by the backend host,
/// so the VelriVio login survives relaunches and adapts to whichever backend URL is configured —
/// service-agnostic like the rest of the auth layer. Never logs the token values.
/// </summary>
public sealed class SecretTokenStore : ITokenStore
{
    private readonly ISecretStore _secrets;
    private readonly string _key;
    private TokenPair? _tokens;

    public SecretTokenStore(ISecretStore secrets, Uri backendBase)
    {
        _secrets = secrets;
        _key = KeyFor(backendBase);
        try
        {
            var raw = _secrets.Get(_key);
            if (!string.IsNullOrEmpty(raw))
            {
                var t = JsonSerializer.Deserialize<TokenPair>(raw, Json.Options);
                // A null result or a pair with either token empty counts as signed out.
                _tokens = t is { AccessToken.Length: > 0, RefreshToken.Length: > 0 } ? t : null;
            }
        }
        catch (Exception ex)
        {
            // A corrupt/unreadable blob just means "signed out" — don't crash startup over it.
            Diagnostics.LauncherLog.Warn("Stored VelriVio session unreadable: " + ex.GetType().Name);
        }
    }

    public static string KeyFor(Uri backendBase) =>
        "velrivio-session:" + backendBase.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant();

    public TokenPair? Reload()
    {
        try
        {
            var raw = _secrets.Get(_key);
            _tokens = string.IsNullOrEmpty(raw)
                ? null
                : (JsonSerializer.Deserialize<TokenPair>(raw, Json.Options) is { AccessToken.Length: > 0, RefreshToken.Length: > 0 } t ? t : null);
        }
        catch (Exception ex) { Diagnostics.LauncherLog.Warn("Stored VelriVio session unreadable on reload: " + ex.GetType().Name); }
        return _tokens;
    }

    public TokenPair? Tokens
    {
        get => _tokens;
        set
        {
            // Memory is updated before the write, so a failed persist still changes this
            // instance's session but not the next launch's.
            _tokens = value;
            try
            {
                if (value is null) _secrets.Delete(_key);
                else _secrets.Set(_key, JsonSerializer.Serialize(value, Json.Options));
            }
            catch (Exception ex) { Diagnostics.LauncherLog.Warn("Could not persist the VelriVio session: " + ex.GetType().Name); }
        }
    }
}
