/*
 * Decides which Minecraft link a launch goes ahead with. It compares the account's stored link
 * with the signed-in Minecraft session and, when ownership is not yet verified, posts the session
 * token to the backend. SettleAsync drives the flow and calls three helpers: PostAsync wraps the
 * backend call and turns link-exists and 400 replies into launcher exceptions, RefreshAsync turns
 * a failed refresh into null, and LinkUnverifiedAsync posts without a token. A 503
 * verify-unavailable reply stores a not-before time on the instance, and later SettleAsync calls
 * before that time skip verification, so the back-off holds only while the same instance is
 * reused.
 */
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// Notice carries the 503 reply that postponed verification on this call; it is null on success and
/// also when an earlier back-off postponed it.
/// </summary>
public sealed record LinkSettled(MinecraftLink Link, MinecraftSession Session, BackendException? Notice);

public sealed class MinecraftLinkStep
{
    /// <summary>
    /// Used when a 503 verify-unavailable reply has no positive Retry-After.
    /// </summary>
    public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(30);

    private BackendClient backend;
    private Func<CancellationToken, Task<MinecraftSession?>> refreshSession;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Earliest time verification may be tried again; MinValue means no back-off. Only the 503 path
    /// sets it, and nothing in this class resets it.
    /// </summary>
    private DateTimeOffset _verifyNotBefore;

    public MinecraftLinkStep(BackendClient backend, Func<CancellationToken, Task<MinecraftSession?>> refreshSession,
                             Func<DateTimeOffset>? now = null)
    {
        this.backend = backend;
        this.refreshSession = refreshSession;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _verifyNotBefore = DateTimeOffset.MinValue;
    }

    public DateTimeOffset VerifyNotBefore => _verifyNotBefore;

    public async Task<LinkSettled> SettleAsync(Me me, MinecraftSession session, CancellationToken ct)
    {
        // The session id must parse as a GUID because it is compared with the link and sent as the
        // link id; a bad value aborts before any backend call.
        if (!Guid.TryParse(session.Uuid, out var sessionUuid))
            throw new AuthException("Minecraft returned an invalid profile id");

        var link = me.Minecraft;
        // A stored link whose id does not parse is treated as no link, so a new one is posted.
        var hasLink = link is not null && Guid.TryParse(link.Uuid, out _);

        // Comparing parsed GUIDs ignores format, so a hyphenless stored id still matches the same
        // hyphenated session id.
        if (hasLink && Guid.Parse(link!.Uuid) != sessionUuid)
            throw new MinecraftLinkMismatchException(link.Name, session.Username);

        // An already verified link for this profile is returned without contacting the backend.
        if (hasLink && link!.OwnershipVerified)
            return new LinkSettled(link, session, null);

        // The id is always sent in hyphenated "D" form, whatever form the session used.
        var uuid = sessionUuid.ToString("D");

        // Inside the back-off window with 12.3 s left, the log reports 13 s. An existing
        // unverified link is reused as it is; otherwise one is created without a token.
        if (_now() < _verifyNotBefore)
        {
            var wait = _verifyNotBefore - _now();
            var seconds = (int)Math.Ceiling(wait.TotalSeconds);
            LauncherLog.Info($"Minecraft link: verification postponed by the server (next try in {seconds}s); playing with the unverified link");
            var postponed = hasLink ? link! : await LinkUnverifiedAsync(uuid, session.Username, ct);
            return new LinkSettled(postponed, session, null);
        }

        var current = session;
        // At most two passes run: attempt 1 happens only after a 403 token-invalid led to a
        // refreshed session for the same profile. Every other outcome returns or throws.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var linked = await PostAsync(new LinkMinecraftRequest(uuid, current.Username, current.AccessToken), link, current.Username, ct);
                LauncherLog.Info($"Minecraft link: profile {linked.Name} {linked.Outcome ?? "linked"} (" +
                                 $"ownership verified: {(linked.OwnershipVerified ? "yes" : "no")}, method {linked.Verification ?? "-"})");
                return new LinkSettled(linked, current, null);
            }
            catch (BackendException e) when (e.Status == 403 && e.Is("minecraft-token-invalid") && attempt == 0)
            {
                // The attempt == 0 filter limits the refresh to once; a second 403 skips this
                // catch and is rethrown by the generic catch below.
                LauncherLog.Warn("Minecraft link: Minecraft services rejected the token (HTTP 403 minecraft-token-invalid); " +
                                 "refreshing the Minecraft sign-in and retrying once");
                var refreshed = await RefreshAsync(ct);
                // The refreshed session must belong to the same profile; null, an unparsable id or
                // another profile rethrows the original 403.
                if (refreshed is null || !Guid.TryParse(refreshed.Uuid, out var refreshedUuid) || refreshedUuid != sessionUuid)
                {
                    LauncherLog.Warn("Minecraft link: no fresh Minecraft session for the retry; the link is not verified");
                    throw;
                }
                // The retry uses the refreshed token and name, and this refreshed session is what
                // the result returns.
                current = refreshed;
            }
            catch (BackendException e) when (e.Status == 503 && e.Is("minecraft-verify-unavailable"))
            {
                // A missing or non-positive Retry-After falls back to DefaultRetryAfter, so a 503
                // without it blocks verification for 30 s.
                var wait = e.RetryAfter is { } r && r > TimeSpan.Zero ? r : DefaultRetryAfter;
                _verifyNotBefore = _now() + wait;
                LauncherLog.Warn($"Minecraft link: verification unavailable (HTTP 503 minecraft-verify-unavailable, retry after {(int)Math.Ceiling(wait.TotalSeconds)}s); playing with the unverified link");
                // Play continues with the unverified link, and the 503 is handed back as Notice.
                var postponed = hasLink ? link! : await LinkUnverifiedAsync(uuid, current.Username, ct);
                return new LinkSettled(postponed, current, e);
            }
            catch (BackendException e)
            {
                // Any other backend error, including a 403 on the retry, is logged with its slug
                // and rethrown unchanged.
                LauncherLog.Warn($"Minecraft link: refused (HTTP {e.Status} {Slug(e)}{(attempt > 0 ? ", after the token refresh" : "")})");
                throw;
            }
        }
    }

    /// <summary>
    /// Posts a null access token and no existing link, so a link-exists refusal here reports only
    /// the signed-in name.
    /// </summary>
    private async Task<MinecraftLink> LinkUnverifiedAsync(string uuid, string name, CancellationToken ct)
    {
        try
        {
            var linked = await PostAsync(new LinkMinecraftRequest(uuid, name, null), null, name, ct);
            LauncherLog.Info($"Minecraft link: profile {linked.Name} {linked.Outcome ?? "linked"} without verification " +
                             $"(ownership verified: {(linked.OwnershipVerified ? "yes" : "no")})");
            return linked;
        }
        catch (BackendException e)
        {
            LauncherLog.Warn($"Minecraft link: refused (HTTP {e.Status} {Slug(e)}, unverified link)");
            throw;
        }
    }

    private async Task<MinecraftLink> PostAsync(LinkMinecraftRequest req, MinecraftLink? existing, string signedInName, CancellationToken ct)
    {
        try
        {
            return await backend.LinkMinecraftAsync(req, ct);
        }
        catch (BackendException e) when (e.Is("minecraft-link-exists"))
        {
            // A link-exists reply, whatever its status, becomes a mismatch error naming the
            // existing link if known and the signed-in name.
            LauncherLog.Warn("Minecraft link: refused (HTTP 409 minecraft-link-exists)");
            throw new MinecraftLinkMismatchException(existing?.Name, signedInName);
        }
        catch (BackendException e) when (e.Status == 400)
        {
            LauncherLog.Warn($"Minecraft link: refused (HTTP 400 {Slug(e)}, ref {e.CorrelationId ?? "-"})");
            throw new MinecraftLinkInvalidException(e.CorrelationId);
        }
    }

    private async Task<MinecraftSession?> RefreshAsync(CancellationToken ct)
    {
        try
        {
            return await refreshSession(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LauncherLog.Warn("Minecraft link: Minecraft sign-in refresh failed (" + e.GetType().Name + ")");
            return null;
        }
    }

    private static string Slug(BackendException be)
    {
        var t = be.ProblemType;
        // Returns the text after the last colon of the problem type, so "a:b:c" gives "c"; a type
        // with no colon is returned whole, and a missing type gives "-".
        return t is not null && t.LastIndexOf(':') is var i and >= 0 ? t[(i + 1)..] : (be.ProblemType ?? "-");
    }
}
