using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>
/// Crash-report upload payload. `Auto`, `ShaderPack`, `Artifacts`, `Gpu` and `ClientVersion`
/// are optional launcher context; each is omitted from the JSON entirely when null.
/// </summary>
public sealed record CrashReportUpload(
    string Kind, int? ExitCode, string LauncherVersion, string Os, string Arch,
        string ServerId, string BuildId, string MinecraftVersion, string Loader, string LoaderVersion,
        string Report, DateTimeOffset? OccurredAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Auto = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ShaderPack = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? Artifacts = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Gpu = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? ClientVersion = null);

/// <summary>The server's reply to a crash-report upload.</summary>
public sealed record CrashReportCreated(string Id);

/// <summary>
/// The server's answer to a recall redemption: its status, whether the player was eligible,
/// how many days the player was away and the window's length in hours.
/// </summary>
public sealed record RecallRedeemResult(string Status, bool Eligible, int? DaysAway, int WindowHours);

/// <summary>Self-serve Minecraft-account link request. The optional Minecraft access token is masked when printed.</summary>
public sealed record LinkMinecraftRequest(
    string Uuid,
    string Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MinecraftAccessToken = null)
{
    /// <summary>
    /// Replaces the record's generated ToString so the access token never appears in logs or debug
    /// output. Any non-null token, even an empty one, prints as "***".
    /// </summary>
    public override string ToString() =>
        $"LinkMinecraftRequest {{ Uuid = {Uuid}, Name = {Name}, MinecraftAccessToken = {(MinecraftAccessToken is null ? "none" : "***")} }}";
}

/// <summary>RFC 9457 problem details, as the server emits them.</summary>
public sealed record Problem(string Type, string Title, int Status, string Detail, string CorrelationId);

/// <summary>An error envelope from the VelriVio backend.</summary>
public sealed class BackendException : LauncherException
{
    /// <summary>
    /// Only the message goes to the base exception. A null problemType or retryAfter means the
    /// server sent none.
    /// </summary>
    public BackendException(int status, string message, string correlationId,
        string? problemType = null, TimeSpan? retryAfter = null) : base(message)
    {
        Status = status;
        CorrelationId = correlationId;
        ProblemType = problemType;
        RetryAfter = retryAfter;
    }

    public int Status { get; }
    /// <summary>
    /// The correlation id is kept so a failure can be matched to the server's record of the
    /// request.
    /// </summary>
    public string CorrelationId { get; }

    /// <summary>The RFC 9457 problem type.</summary>
    public string? ProblemType { get; }
    /// <summary>The Retry-After hint, when the server sent one.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Matches only when the problem type ends with a colon followed by the slug, compared
    /// ordinally and so case-sensitively. For example, "x:y:rate-limited" matches "rate-limited"
    /// and also "y:rate-limited". A null problem type gives false.
    /// </summary>
    public bool Is(string slug) => ProblemType?.EndsWith(":" + slug, StringComparison.Ordinal) ?? false;
}
