using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriVio.Launcher.Core.Analytics;

/// <summary>What <see cref="AnalyticsClient.Decide"/> makes of one upload answer.</summary>
public enum BatchAction
{
    /// <summary>2xx: the batch is taken off the queue.</summary>
    Sent,
    /// <summary>429 or 503: the batch stays and uploads pause for the server's Retry-After.</summary>
    RetryAfter,
    /// <summary>404 or 405: the route is missing, so the batch is dropped and uploads pause.</summary>
    DropAndPause,
    /// <summary>Any other 4xx: the server will never take the batch, so it is dropped.</summary>
    Drop,
    /// <summary>5xx or no answer: the batch stays and the next try waits longer each time.</summary>
    Backoff,
}

/// <summary>
/// One queued event as it is uploaded and persisted: the event's name and props plus the data the
/// client adds (id, time, versions, session).
/// </summary>
public sealed record AnalyticsEnvelope
{
    /// <summary>
    /// Web defaults, so the wire and the queue file use camelCase names (<c>eventId</c>,
    /// <c>eventName</c>, <c>ts</c>, …); the keys inside <see cref="Props"/> stay as written.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>A fresh GUID per event, so the server can drop a batch it has already seen.</summary>
    public string EventId { get; init; } = "";
    public string EventName { get; init; } = "";
    /// <summary>Unix time in milliseconds when the event was wrapped.</summary>
    public long Ts { get; init; }
    public int SchemaVersion { get; init; }
    public string ClientVersion { get; init; } = "";
    public string ClientSessionId { get; init; } = "";
    public JsonObject Props { get; init; } = new();
}

/// <summary>The body of one upload: <c>{"installId": …, "events": [ … ]}</c>.</summary>
public sealed record AnalyticsBatch(string InstallId, IReadOnlyList<AnalyticsEnvelope> Events);

/// <summary>The answer to one upload: the HTTP status (0 when nothing answered) and any Retry-After.</summary>
public sealed record AnalyticsSendResult(int Status, TimeSpan? RetryAfter);

/// <summary>
/// Sends one gzip-compressed JSON batch; the shape of <c>BackendClient.PostAnalyticsAsync</c>.
/// </summary>
public delegate Task<AnalyticsSendResult> AnalyticsTransport(byte[] gzipJson, bool optedOut, CancellationToken ct);
