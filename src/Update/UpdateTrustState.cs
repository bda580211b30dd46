/*
 * Keeps update trust data in a JSON file: the highest revocation serial accepted, the revoked key
 * ids, builds and SHA-256 values, and the highest build seen per channel. Load turns a missing
 * file or a read or parse failure into an empty state. Save replaces the file through a temporary
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Update;

/// <summary>
/// Persistent trust state for update rollback and revocation protection.
/// </summary>
public sealed class UpdateTrustState
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property reading, and Never keeps
    /// default values in the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Highest revocation serial accepted so far.</summary>
    public long RevocationSerial { get; set; } = 0;

    /// <summary>Revoked key ids.</summary>
    public HashSet<string> RevokedKeyIds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Revoked build numbers.</summary>
    public HashSet<long> RevokedBuilds { get; set; } = new();

    /// <summary>Revoked lowercase hex SHA-256 values.</summary>
    public HashSet<string> RevokedSha256 { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Highest build number recorded per channel.</summary>
    public Dictionary<string, long> HighestBuild { get; set; } = new(StringComparer.Ordinal);

    public static UpdateTrustState Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new UpdateTrustState();
            var json = File.ReadAllText(path);
            var s = JsonSerializer.Deserialize<UpdateTrustState>(json, Opts) ?? new UpdateTrustState();
            // Deserialized sets use the default comparer and may be null, so they are rebuilt as
            // non-null sets with ordinal comparison.
            s.RevokedKeyIds = new HashSet<string>(s.RevokedKeyIds ?? new HashSet<string>(), StringComparer.Ordinal);
            // Lowercasing on load lets a stored value such as "AB12" match the lowercase hex used
            // in lookups.
            s.RevokedSha256 = new HashSet<string>((s.RevokedSha256 ?? new HashSet<string>()).Select(h => h.ToLowerInvariant()), StringComparer.Ordinal);
            // Build numbers compare by value, so only a null set needs replacing.
            s.RevokedBuilds ??= new HashSet<long>();
            s.HighestBuild = new Dictionary<string, long>(s.HighestBuild ?? new Dictionary<string, long>(), StringComparer.Ordinal);
            return s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            VelriVio.Launcher.Core.Diagnostics.LauncherLog.Info("Update trust state unreadable (" + ex.GetType().Name + "); starting empty");
            return new UpdateTrustState();
        }
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        // The full text goes to the ".tmp" file first, so a write that fails partway leaves the
        // existing file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        File.Move(tmp, path, overwrite: true);
    }
}
