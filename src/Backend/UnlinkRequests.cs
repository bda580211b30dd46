using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>The linked Minecraft account a request is about (only <c>uuid</c> / <c>name</c>).</summary>
public sealed record UnlinkMinecraft(string? Uuid, string? Name);

/// <summary>One append-only unlink request record (<c>status</c>: open / approved / declined).</summary>
public sealed record UnlinkRequest(
    string? Id,
    string? Status,
    string? Reason,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? DecidedAt,
    string? DecisionReason,
    UnlinkMinecraft? Minecraft);

/// <summary>Rolling-window limits + the reason length rule (all optional).</summary>
public sealed record UnlinkLimits(
    int? PerWindow,
    int? WindowDays,
    int? Remaining,
    int? MinReason,
    int? MaxReason);

/// <summary>Whole <c>GET /me/minecraft/unlink-requests</c> response.</summary>
public sealed record UnlinkRequests(
    List<UnlinkRequest>? Items,
    UnlinkRequest? Open,
    bool? Linked,
    bool? CanRequest,
    UnlinkLimits? Limits);

/// <summary>
/// JSON body for <c>POST /me/minecraft/unlink-requests</c>.
/// </summary>
public sealed record UnlinkRequestBody(string Reason);

/// <summary>
/// Pure presentation helpers for the unlink flow. Backend enforces everything
/// authoritatively; the launcher only mirrors these rules so it can disable
/// the button / validate inline before posting.
/// </summary>
public static class UnlinkRules
{
    /// <summary>Reason-length fallback used when the backend omits a limit.</summary>
    public const int DefaultMinReason = 10;
    /// <summary>Reason-length fallback used when the backend omits a limit.</summary>
    public const int DefaultMaxReason = 1000;

    /// <summary>Minimum reason length, or the 10 default when the backend omits one.</summary>
    public static int MinReason(UnlinkRequests r) => r?.Limits?.MinReason is > 0 ? r.Limits.MinReason!.Value : DefaultMinReason;
    /// <summary>Maximum reason length, or the 1000 default when the backend omits one.</summary>
    public static int MaxReason(UnlinkRequests r) => r?.Limits?.MaxReason is > 0 ? r.Limits.MaxReason!.Value : DefaultMaxReason;

    /// <summary>Validates a reason against the backend's length rules (trimmed).</summary>
    public static UnlinkReasonCheck CheckReason(string? reason, UnlinkRequests r)
    {
        // Null counts as empty and surrounding whitespace is ignored: "  hello  " has length 5,
        // which is TooShort against the default minimum of 10.
        var len = (reason ?? "").Trim().Length;
        // Both bounds are inclusive, so 10 or 1000 characters pass with the defaults.
        if (len < MinReason(r)) return UnlinkReasonCheck.TooShort;
        if (len > MaxReason(r)) return UnlinkReasonCheck.TooLong;
        return UnlinkReasonCheck.Ok;
    }

    /// <summary>
    /// Whether a new request may be submitted. Uses the backend's own canRequest
    /// when present; otherwise: not linked -> cannot; existing open request -> cannot;
    /// else only while Remaining (1 when omitted) is above zero.
    /// </summary>
    public static bool CanRequest(UnlinkRequests r)
    {
        // The backend's answer wins outright, even over Linked, Open or Remaining.
        if (r.CanRequest is { } cr) return cr;
        // A missing Linked counts as not linked.
        if (r.Linked != true) return false;
        // A request in the Open field blocks a new one.
        if (r.Open != null) return false;
        // Missing limits or a missing Remaining default to 1, so an absent quota allows a request.
        // Zero or a negative value blocks it.
        var remaining = r.Limits?.Remaining ?? 1;
        return remaining > 0;
    }

    /// <summary>The single open request (dedicated field or first open item), or null.</summary>
    public static UnlinkRequest? OpenOf(UnlinkRequests r) =>
        r.Open ?? r.Items?.FirstOrDefault(i => string.Equals(i?.Status, "open", StringComparison.OrdinalIgnoreCase));

    /// <summary>The most recent decided (approved / declined) request by decision time, or null.</summary>
    public static UnlinkRequest? LastDecided(UnlinkRequests r) =>
        r.Items?.Where(i => i != null && (i.Status == "approved" || i.Status == "declined"))
            .OrderByDescending(i => i.DecidedAt ?? i.CreatedAt)
            .FirstOrDefault();

    /// <summary>
    /// Maps a failed submit to a friendly category.
    /// </summary>
    public static UnlinkFailure Classify(Exception ex) => ex is BackendException be
        ? be.Status switch
        {
            400 => UnlinkFailure.Validation,
            404 => UnlinkFailure.NotLinked,
            409 => UnlinkFailure.AlreadyOpen,
            429 => UnlinkFailure.RateLimited,
            _ => UnlinkFailure.Other,
        }
        : UnlinkFailure.Other;
}

/// <summary>The result of <see cref="UnlinkRules.CheckReason"/>.</summary>
public enum UnlinkReasonCheck { Ok, TooShort, TooLong }

/// <summary>Why a submitted unlink request failed, as <see cref="UnlinkRules.Classify"/> maps it.</summary>
public enum UnlinkFailure { Validation, NotLinked, AlreadyOpen, RateLimited, Other }
