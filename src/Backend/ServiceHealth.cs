using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>
/// Which notice, if any, the pre-login gate owes the user.
///
/// The precedence is the whole point of this type: a deliberate maintenance window
/// is a message about something we *chose* to do, and every degraded-service line
/// under it would be a confusing duplicate. Only when the system is not telling us
/// to step away do we surface what is actually down.
/// </summary>
public enum ServiceNoticeKind
{
    Maintenance,
    Degraded,
    Unavailable
}

/// <summary>
/// The outcome of evaluating both health signals once.
/// </summary>
public sealed record ServiceNotice(
    ServiceNoticeKind Kind,
    string? Message = null,
    DateTimeOffset? Until = null,
    bool AuthDegraded = false,
    bool DownloadsDegraded = false,
    int? HttpStatus = null);

/// <summary>
/// Interprets the reads of the backend's health.
///
/// <para>
/// Kept pure — no UI, no network, no clock — so the part that decides what the user
/// sees is the part that can be tested.
/// </para>
/// </summary>
public static class ServiceHealth
{
    /// <summary>
    /// One past <paramref name="error"/> if the gate could not be consulted at all,
    /// otherwise one past the feed itself (which may raise none).
    /// <para>
    /// The rule in both cases is deliberately one-directional: only positive evidence
    /// of trouble produces a notice. An unreadable feed and a healthy feed are both
    /// "no news", because the whole point of the feed is to *announce* trouble.
    /// </para>
    /// </summary>
    /// <param name="error">What the maintenance read threw, or null if it succeeded.</param>
    /// <param name="lang">The launcher's locale, for a maintenance message the server shipped as a map. That locale, else En, else Uk.</param>
    public static ServiceNotice? Evaluate(LauncherServiceStatus? status, Exception? error, string lang, DateTimeOffset now)
    {
        if (error is not null)
        {
            // When the read failed, any status passed alongside is ignored. A failure that is not
            // a service error, such as a 404, yields no notice.
            return IsServiceError(error)
                ? new ServiceNotice(ServiceNoticeKind.Unavailable, HttpStatus: StatusOf(error))
                : null;
        }

        // No error and no feed is still no news.
        if (status is null)
        {
            return null;
        }

        // Being told we are in maintenance wins, and wins in its own right. Every other
        // check below is a line about a service; this one is a line about *us*.
        var m = status.Maintenance;
        // A null Until means open-ended. An Until at or before now is over, so Until == now falls
        // through to the degraded check.
        if (m?.Active is true && (m.Until is null || m.Until > now))
        {
            return new ServiceNotice(ServiceNoticeKind.Maintenance, MessageOf(m.Message, lang), Until: m.Until);
        }

        // A null or blank field counts as up. Every other value except "up", ignoring case and
        // padding, counts as degraded, so " UP " is up and "partial" is not.
        var auth = IsDegraded(status.Auth);
        var downloads = IsDegraded(status.Downloads);
        // Both flags are carried so one notice can name either service or both.
        return (auth || downloads)
            ? new ServiceNotice(ServiceNoticeKind.Degraded, AuthDegraded: auth, DownloadsDegraded: downloads)
            : null;
    }

    /// <summary>
    /// The health endpoint answering 5xx or not answering at all.
    /// <para>
    /// 4xx is deliberately not this: a backend that answers at all is reachable, so it
    /// is left for <see cref="IsUnsupported"/>.
    /// </para>
    /// </summary>
    public static bool IsServiceError(Exception ex) =>
        ex switch
        {
            BackendException be => be.Status >= 500,
            HttpRequestException hre => hre.StatusCode is not { } sc || (int)sc >= 500,
            TaskCanceledException tce => tce.InnerException is TimeoutException,
            TimeoutException => true,
            _ => false
        };

    /// <summary>
    /// The 404s (and 405s) treated as "work it out yourself".
    /// </summary>
    public static bool IsUnsupported(Exception ex) =>
        ex switch
        {
            BackendException be => be.Status is 404 or 405,
            HttpRequestException hre => hre.StatusCode == HttpStatusCode.NotFound,
            _ => false
        };

    /// <summary>
    /// Whether <paramref name="serverId"/> is in maintenance according to the feed.
    /// <para>
    /// A single server going to maintenance must not read as *everything* being down, and
    /// the only machine-readable per-server signal is the feed's <c>state</c>, matched on
    /// the server id.
    /// </para>
    /// </summary>
    public static bool IsServerMaintenance(LauncherServiceStatus? status, string serverId) =>
        status?.Servers?.Any(x => x is not null && x.Id == serverId
            && string.Equals(x.State, "maintenance", StringComparison.OrdinalIgnoreCase)) == true;

    // A field the backend sends but is not in the vocabulary below reads as *not down*,
    // not as an error: a vocabulary that grows before the launcher learns it must
    // default to the friendly reading.
    private static bool IsDegraded(string? v) =>
        !string.IsNullOrWhiteSpace(v) && !string.Equals(v.Trim(), "up", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Timeouts and connection failures carry no status, so an Unavailable notice may have a null
    /// HttpStatus.
    /// </summary>
    private static int? StatusOf(Exception e) =>
        e is BackendException be ? be.Status
        : e is HttpRequestException { StatusCode: { } s } ? (int)s
        : null;

    /// <summary>
    /// The trimmed string property <paramref name="key"/> of <paramref name="obj"/>, or null.
    /// </summary>
    internal static string? StringProperty(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? Clean(v.GetString())
            : null;

    /// <summary>
    /// A maintenance message in the launcher's locale: that locale, else En, else Uk.
    /// <para>
    /// Deterministic on purpose — the same status must announce the same copy on every
    /// machine.
    /// </para>
    /// </summary>
    private static string? MessageOf(JsonElement? m, string lang)
    {
        if (m is not { } mm)
        {
            return null;
        }

        // A plain string is used as-is for every locale.
        if (mm.ValueKind == JsonValueKind.String)
        {
            return Clean(mm.GetString());
        }

        // Property lookup is case-sensitive, and a blank entry counts as missing. With lang "uk"
        // and {"uk":" ","en":"Back soon"} this yields "Back soon". Arrays, numbers and JSON null
        // give null.
        return mm.ValueKind != JsonValueKind.Object
            ? null
            : StringProperty(mm, lang)
                ?? StringProperty(mm, "en")
                ?? StringProperty(mm, "uk");
    }

    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
