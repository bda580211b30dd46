using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Library;

/// <summary>
/// What is known about an instance from its files alone, written beside them.
///
/// The marker records which servers use the instance and which build the directory is, so neither has to be
/// inferred from a path.
/// </summary>
public sealed record InstanceMarker(int SchemaVersion, string BuildId, IReadOnlyList<string> ServerIds, DateTimeOffset? LastPlayedAt)
{
    /// <summary>The file that holds it, at the root of the instance folder.</summary>
    public const string FileName = "velrivio-instance.json";

    /// <summary>Where an instance's marker lives.</summary>
    public static string PathIn(string gameDir) => Path.Combine(gameDir, FileName);

    /// <summary>
    /// What is recorded for an instance, or null when there is no readable marker.
    ///
    /// Null is the normal answer for every install without a marker and for any the file cannot be read from:
    /// the caller must treat that as "nothing recorded", not as an error.
    /// </summary>
    public static InstanceMarker? Read(string gameDir)
    {
        try
        {
            var file = new FileInfo(PathIn(gameDir));
            // A marker is a few dozen bytes; anything far past that is not a file this wrote.
            if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length > 64 * 1024)
            {
                return null;
            }

            var marker = JsonSerializer.Deserialize<InstanceMarker>(File.ReadAllText(file.FullName), Json.Options);
            // A marker without a server list is treated the same as no marker.
            if (marker?.ServerIds is null)
            {
                return null;
            }
            // Blank ids are dropped and duplicates collapse using case-sensitive comparison, so
            // ["a","a"," ","A"] becomes ["a","A"].
            return marker with { ServerIds = marker.ServerIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Record that <paramref name="serverId"/> runs on this instance. Idempotent: when nothing changed the file
    /// is not rewritten.
    ///
    /// Best-effort and quiet: a write failure is logged and the temporary file is removed.
    /// </summary>
    public static void Tag(string gameDir, string buildId, string serverId, DateTimeOffset? playedAt = null)
    {
        if (string.IsNullOrWhiteSpace(serverId) || !Directory.Exists(gameDir))
        {
            return;
        }

        InstanceMarker? existing = Read(gameDir);
        // An unreadable marker starts an empty list, so its contents are replaced rather than
        // merged.
        var servers = (existing?.ServerIds ?? []).ToList();
        if (!servers.Contains(serverId, StringComparer.Ordinal))
        {
            servers.Add(serverId);
        }

        // The schema version is always written as 1 and the build id always comes from the caller.
        // A null playedAt keeps the earlier date.
        var next = new InstanceMarker(1, buildId, servers, playedAt ?? existing?.LastPlayedAt);
        // A new server is appended at the end, so existing ids keep their order. Nothing is
        // written when build, date and list all match.
        if (existing is not null && existing.BuildId == next.BuildId && existing.LastPlayedAt == next.LastPlayedAt
            && existing.ServerIds.SequenceEqual(servers, StringComparer.Ordinal))
        {
            return;
        }

        var path = PathIn(gameDir);
        var tmp = path + ".uc-tmp";
        try
        {
            // The marker is written to a temporary file and then moved over the old one, so a
            // reader never sees a half-written marker.
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, Json.Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn($"Game options: instance marker not written in instances/{Path.GetFileName(gameDir)}: {ex.GetType().Name} {ex.Message}");
            // A failed cleanup is swallowed so that Tag never throws on these I/O errors.
            try { File.Delete(tmp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }
}
