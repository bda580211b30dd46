using System.Text.Json;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>
/// The public service-status feed: a per-service roll-up plus the maintenance switch.
/// Every field is optional and every consumer tolerates absence.
/// </summary>
public sealed record LauncherServiceStatus(
    DateTimeOffset? GeneratedAt,
    string? Api,
    string? Auth,
    string? Downloads,
    List<LauncherStatusServer>? Servers,
    LauncherMaintenance? Maintenance);

/// <summary>
/// Only Id is matched by IsServerMaintenance, exactly and case-sensitively; Slug and PublicSlug
/// play no part there.
/// </summary>
public sealed record LauncherStatusServer(string Id, string Slug, string PublicSlug, string State, int? Players);

/// <summary>
/// A null Active reads as off. Message stays raw JSON because it may arrive as one string or as a
/// locale-keyed object.
/// </summary>
public sealed record LauncherMaintenance(bool? Active, string? Source, JsonElement? Message, DateTimeOffset? Until);
