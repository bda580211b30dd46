using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Update;

/// <summary>The startup-health marker that gates writing the "this build is good" head pointer.
/// A swap stages the new exe and exits; the NEXT run writes the marker BEFORE anything can crash. Only a run that
/// survives UI creation marks it healthy (<see cref="MarkerName"/>) and marks the CURRENT version healthy
/// (<see cref="OkName"/>) - promoting the head pointer can then never be blocked by the crash it was meant to catch,
/// and a build that died inside its unhandled handler stays unconfirmed (starts still counting toward rollback).</summary>
public static class UpdateHealth
{
    public const string MarkerName = "health.json";
    public const string OkName = "health-ok";
    public const string RolledBackName = "rolled-back";
    public const string BlockedName = "blocked.json";
    public const string SwapFailedName = "swap-failed";
    public const string NeedsAdminName = "needs-admin";
    /// <summary>
    /// Unconfirmed starts allowed after Begin: starts 1, 2 and 3 run, and the fourth triggers
    /// rollback.
    /// </summary>
    public const int MaxUnconfirmedStarts = 3;

    /// <summary>
    /// Shared Json.Options plus indentation, so marker and blocklist files stay human-readable.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(Json.Options) { WriteIndented = true };

    public static string OkPath(string root) => Path.Combine(root, OkName);
    public static string RolledBackPath(string root) => Path.Combine(root, RolledBackName);
    public static string SwapFailedPath(string root) => Path.Combine(root, SwapFailedName);

    /// <summary>Reads and clears the one-shot swap-failure note. Null when there is nothing to consume.</summary>
    public static string ConsumeSwapFailure(string root)
    {
        var p = SwapFailedPath(root);
        try
        {
            if (!File.Exists(p)) return null;
            var code = File.ReadAllText(p).Trim();
            File.Delete(p);
            // The note is deleted even when rejected; only a trimmed code of 1-16 characters is
            // returned.
            return code.Length is > 0 and <= 16 ? code : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>True while "this install needs elevation" is recorded. The flag persists across restarts.</summary>
    public static bool NeedsAdmin(string root) => File.Exists(Path.Combine(root, NeedsAdminName));

    public static void SetNeedsAdmin(string root, bool value)
    {
        var p = Path.Combine(root, NeedsAdminName);
        try
        {
            // Only the file's existence matters; the timestamp is informational.
            if (!value) { TryDelete(p); return; }
            Directory.CreateDirectory(root);
            File.WriteAllText(p, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }

    public static void Write(string root, HealthMarker m)
    {
        Directory.CreateDirectory(root);
        // Writing to a temp file and moving it over means readers see the old or the new marker,
        // never a partial one.
        var tmp = Path.Combine(root, MarkerName + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(m, Opts));
        File.Move(tmp, Path.Combine(root, MarkerName), overwrite: true);
    }

    public static HealthMarker Begin(string root, string version, string previousVersion, string backupTag = null, IEnumerable<string> files = null)
    {
        // Drop any earlier health-ok first, so it cannot vouch for the build this marker now
        // tracks.
        TryDelete(OkPath(root));
        var m = new HealthMarker(version, previousVersion, 0, false, DateTimeOffset.UtcNow,
                                 backupTag, files is null ? null : files.ToList());
        Write(root, m);
        return m;
    }

    public static HealthMarker Read(string root)
    {
        try
        {
            var p = Path.Combine(root, MarkerName);
            // A missing, corrupt or unreadable marker reads as null, which OnStart treats as
            // NoMarker.
            return File.Exists(p) ? JsonSerializer.Deserialize<HealthMarker>(File.ReadAllText(p), Json.Options) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Called at startup before anything that can crash. Returns what the host must do.</summary>
    public static StartupHealth OnStart(string root, string currentVersion, out HealthMarker marker)
    {
        marker = Read(root);
        if (marker is null) return StartupHealth.NoMarker;
        // A marker for another version (or an unparseable one) is discarded together with its
        // health-ok file.
        if (!SameVersion(marker.Version, currentVersion)) { Clear(root); return StartupHealth.Stale; }
        if (marker.Healthy) return StartupHealth.Healthy;

        marker = marker with { Starts = marker.Starts + 1 };
        // On rollback the bumped count is not persisted; the caller is expected to act via
        // RecordRollback.
        if (marker.Starts > MaxUnconfirmedStarts) return StartupHealth.RollBack;
        Write(root, marker);
        return StartupHealth.Unconfirmed;
    }

    /// <summary>Runs once the UI proved it starts. Promotes the marker AND writes the health-ok file that now
    /// gates the head pointer; failure before this leaves the pointer untouched.</summary>
    public static void MarkHealthy(string root, string currentVersion)
    {
        var m = Read(root);
        if (m is null || !SameVersion(m.Version, currentVersion) || m.Healthy) return;
        Write(root, m with { Healthy = true });
        // Promote last (crash-gated): a crash between the two writes is neutral - the next run re-sees the marker (healthy already).
        File.WriteAllText(OkPath(root), currentVersion);
    }

    public static void Clear(string root)
    {
        TryDelete(Path.Combine(root, MarkerName));
        TryDelete(OkPath(root));
    }

    /// <summary>Canary rollback: blocklist the bad version, drop its marker, record the reason for the next UI.</summary>
    public static void RecordRollback(string root, string version)
    {
        // Block before writing the note, so the version stays blocked even if the later writes
        // fail.
        Block(root, version);
        Clear(root);
        Directory.CreateDirectory(root);
        File.WriteAllText(RolledBackPath(root), version);
    }

    /// <summary>Consumes the one-shot rollback note and ENFORCES it now: the blocklist (the authoritative gate)
    /// and drop any marker still naming the rolled-back version. Returns the version for the UI; null if none pending.</summary>
    public static string ConsumeRollbackNote(string root)
    {
        var p = RolledBackPath(root);
        try
        {
            if (!File.Exists(p)) return null;
            var v = File.ReadAllText(p).Trim();
            File.Delete(p);                               // one shot; the version itself persists in the blocklist
            // Out-of-range notes are ignored, but the file is already gone.
            if (v.Length == 0 || v.Length > 64) return null;
            Block(root, v);
            var m = Read(root);
            if (m is not null && SameVersion(m.Version, v)) Clear(root);
            return v;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Block(string root, string version)
    {
        var s = Blocked(root);
        // Duplicates are a no-op; the list is rewritten sorted ordinally so the file content is
        // deterministic.
        if (s.Contains(version)) return;
        s.Add(version);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, BlockedName), JsonSerializer.Serialize(s.Order(StringComparer.Ordinal).ToList(), Opts));
    }

    public static HashSet<string> Blocked(string root)
    {
        try
        {
            var p = Path.Combine(root, BlockedName);
            // An unreadable or null blocklist yields an empty set rather than an error.
            return File.Exists(p)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(p), Json.Options) ?? new()
                : new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>
    /// Exact string match, unlike SameVersion, which compares parsed versions.
    /// </summary>
    public static bool IsBlocked(string root, string version) =>
        Blocked(root).Contains(version);

    private static bool SameVersion(string a, string b)
    {
        // If either side fails to parse, the versions count as different.
        try { return SelfUpdater.ParseVersion(a) == SelfUpdater.ParseVersion(b); }
        catch (LauncherException) { return false; }
    }

    /// <summary>
    /// Swallows every exception; deletion is best-effort.
    /// </summary>
    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
}

/// <summary>What <see cref="UpdateHealth.OnStart"/> tells the host to do.</summary>
public enum StartupHealth { NoMarker, Stale, Healthy, Unconfirmed, RollBack }
