/*
 * Maps a PLAY failure to a stable code and a line in the requested language. Describe wraps
 * DescribeCore so that an exception raised while building the text still yields the unexpected
 * line. DescribeCore unwraps a single-inner AggregateException, then tests exception types in a
 * fixed order where the first match wins. Backend errors go to Backend, which picks a code from
 * the last segment of the problem type or falls back to the HTTP status. Err builds the text from
 * the err.<code> entry, and Reference appends a support reference when a correlation id exists.
 */
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Integrity;
using VelriVio.Launcher.Core.Localization;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>What the player is shown when PLAY does not get through: a short text and a stable code.</summary>
public sealed record PlayerError(string Code, string Message);

/// <summary>
/// Turns whatever failed during PLAY into one line for the player and its stable support code,
/// written in the requested language.
/// </summary>
public static class PlayErrors
{
    /// <summary>The line for an error; null for a cancelled PLAY. Never throws: an unrecognised
    /// failure still gets a line (<c>err.unexpected</c>), so no error shape escapes here. A
    /// failure that already carries a full player-facing line (LauncherException) is shown as is.</summary>
    public static PlayerError? Describe(Exception ex, string lang, bool userCancelled = false)
    {
        try
        {
            return DescribeCore(ex, lang, userCancelled);
        }
        catch
        {
            // The bare catch also covers failures while looking up or formatting the text itself.
            return new PlayerError("unexpected", Strings.T(lang, "err.unexpected"));
        }
    }

    private static PlayerError? DescribeCore(Exception ex, string lang, bool userCancelled)
    {
        // A null exception yields no line, the same as a cancellation.
        if (ex is null)
            return null;

        // Only a single inner exception is unwrapped; an aggregate of two or more matches none of
        // the checks and ends as unexpected.
        if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate)
            ex = aggregate.InnerExceptions[0];

        if (ex is OperationCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException wrapping a
            // TimeoutException, so that case shows the timeout line unless the player cancelled;
            // any other cancellation shows nothing.
            if (!userCancelled && ex is TaskCanceledException { InnerException: TimeoutException })
                return Err("timeout", lang);
            return null;
        }

        if (ex is TimeoutException)
            return Err("timeout", lang);
        if (ex is MinecraftSignInRefusedException) return Err("ms-refused", lang);
        if (ex is MinecraftNotOwnedException) return Err("mc-not-owned", lang);
        if (ex is MinecraftNoProfileException) return Err("mc-no-profile", lang);
        if (ex is MicrosoftUnavailableException) return Err("ms-unavailable", lang);
        if (ex is MicrosoftSignInRequiredException) return Err("ms-signin-required", lang);
        if (ex is AuthException) return Err("ms-auth", lang);
        if (ex is NoBuildException) return Err("no-build", lang);
        if (ex is MinecraftLinkMismatchException m)
            return LinkMismatch(m.LinkedName, m.SignedInName, lang);
        // The correlation id, when present, is appended so support can find the request.
        if (ex is MinecraftLinkInvalidException li)
            return new PlayerError("mc-link-invalid", Strings.T(lang, "err.mc-link-invalid") + Reference(lang, li.CorrelationId));
        if (ex is ServerMaintenanceException) return Err("maintenance", lang);
        if (ex is ManifestVerificationException) return Err("manifest-untrusted", lang);
        if (ex is InvalidManifestException) return Err("manifest-invalid", lang);
        if (ex is TamperException) return Err("tamper", lang);
        if (ex is IntegrityException) return Err("integrity", lang);
        if (ex is UnsafePathException) return Err("unsafe-path", lang);
        if (ex is DownloadDataException) return Err("download-data", lang);
        if (ex is LoaderInstallException) return Err("loader-install", lang);
        if (ex is JavaStartException) return Err("java", lang);
        // Backend errors that no earlier check caught are classified by problem type and status.
        if (ex is BackendException be) return Backend(be, lang);
        // An HTTP failure with a status, for example 404, shows download-http with that number;
        // one without a status is treated as a network error.
        if (ex is HttpRequestException hc) return hc.StatusCode is { } c ? Err("download-http", lang, (int)c) : Err("network", lang);
        if (ex is System.Net.Sockets.SocketException) return Err("network", lang);
        if (ex is UnauthorizedAccessException) return Err("folder-access", lang);
        // Disk-full is checked before file-in-use; IO errors matching neither get the generic io
        // line.
        if (ex is IOException io)
        {
            if (IsDiskFull(io)) return Err("disk-full", lang);
            if (IsFileInUse(io)) return Err("file-in-use", lang);
            return Err("io", lang);
        }
        if (ex is System.ComponentModel.Win32Exception) return Err("process", lang);
        if (ex is UriFormatException) return Err("bad-url", lang, "https://api.launcher.example/api/v1/");
        if (ex is System.Text.Json.JsonException)
            return Err("bad-response", lang);
        if (ex is NotSupportedException)
            return ex.Message.Contains("JSON", StringComparison.OrdinalIgnoreCase) ? Err("bad-response", lang) : Err("unexpected", lang);
        // This check comes late, so any of its types matched earlier keep their own codes; the
        // rest show their own message under code launcher.
        if (ex is LauncherException) return new PlayerError("launcher", ex.Message);
        return Err("unexpected", lang);
    }

    /// <summary>
    /// A null or empty id adds nothing; otherwise the err.ref text formatted with the id is
    /// appended.
    /// </summary>
    private static string Reference(string lang, string? correlationId) =>
        string.IsNullOrEmpty(correlationId) ? "" : Strings.F(lang, "err.ref", correlationId);

    /// <summary>The wording depends on which account names are known (linked and/or signed-in);
    /// with neither, the generic wording is used.</summary>
    private static PlayerError LinkMismatch(string? linked, string? signedIn, string lang)
    {
        var hasLinked = !string.IsNullOrEmpty(linked);
        // A signed-in name equal to the linked one, ignoring case, is not repeated, so linked
        // "Alex" with signed-in "alex" uses the linked-only wording.
        var hasSigned = !string.IsNullOrEmpty(signedIn) && !string.Equals(signedIn, linked, StringComparison.OrdinalIgnoreCase);
        var text = hasLinked && hasSigned ? Strings.F(lang, "err.link.both", linked!, signedIn!)
                 : hasLinked ? Strings.F(lang, "err.link.linked", linked!)
                 : hasSigned ? Strings.F(lang, "err.link.signed", signedIn!)
                 : Strings.T(lang, "err.link.other");
        // Every variant ends with the same next-step text.
        return new PlayerError("mc-link-exists", text + " " + Strings.T(lang, "err.link.next"));
    }

    private static PlayerError Backend(BackendException be, string lang)
    {
        var reference = Reference(lang, be.CorrelationId);
        var t = be.ProblemType;
        // The slug is the text after the last colon, so "a:b:build-revoked" gives build-revoked; a
        // known slug wins over the status.
        var suffix = t is not null && t.LastIndexOf(':') is var i and >= 0 ? t[(i + 1)..] : (be.ProblemType ?? "");
        // With an unknown slug the status decides: 502 gives server-error, while 418 gives no
        // code, so the backend's own message is shown under code backend.
        var known = suffix switch
        {
            "build-not-current" => "build-changed",
            "no-published-build" => "no-build",
            "build-revoked" => "build-revoked",
            "server-unavailable" => "server-unavailable",
            "minecraft-link-exists" => "mc-link-exists",
            "minecraft-profile-taken" => "mc-profile-taken",
            "minecraft-token-invalid" => "mc-token-invalid",
            "minecraft-no-profile" => "mc-no-profile",
            "minecraft-profile-mismatch" => "mc-profile-mismatch",
            "minecraft-verify-unavailable" => "mc-verify-later",
            "invalid-credentials" => "login-invalid",
            "email-not-confirmed" => "email-not-confirmed",
            _ => be.Status switch
            {
                401 => "session-expired",
                403 => "forbidden",
                404 => "not-found",
                409 or 412 or 422 => "rejected",
                429 => "rate-limited",
                >= 500 => "server-error",
                _ => (string?)null
            }
        };
        // The reference suffix is added in both branches.
        return known is not null
            ? new PlayerError(known, Strings.T(lang, "err." + known) + reference)
            : new PlayerError("backend", be.Message + reference);
    }

    private static bool IsFileInUse(IOException io)
    {
        // Only the low 16 bits of HResult are compared, so the higher facility and severity bits
        // do not matter; values 32 and 33 count as in use.
        var n = io.HResult & 0xFFFF;
        return n == 32 || n == 33;
    }

    public static bool IsDiskFull(IOException io)
    {
        var n = io.HResult & 0xFFFF;
        // Low-bit values 112 and 39 count, and so do an HResult of exactly 28 or a message
        // containing "No space left".
        return n == 112 || n == 39 || io.HResult == 28 || io.Message.Contains("No space left", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The code selects the err.&lt;code&gt; entry, and the args fill it, so Err("download-http",
    /// lang, 404) passes 404 into that entry.
    /// </summary>
    private static PlayerError Err(string code, string lang, params object[] args) =>
        new(code, Strings.F(lang, "err." + code, args));
}
