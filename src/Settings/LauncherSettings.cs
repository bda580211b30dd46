using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Localization;

namespace VelriVio.Launcher.Core.Settings;

/// <remarks>
/// The launcher's settings, stored as JSON under the user's application data
/// folder. A language the file does not name validly is resolved on load and
/// written back, see <see cref="SavedLanguage"/>.
/// </remarks>
public sealed class LauncherSettings
{
    public const string DefaultBackendUrl = "https://velrivio.example/api/v1/";
    public const string AllowCustomPinsEnv = "UC_ALLOW_CUSTOM_PINNED_KEYS";

    public string BackendUrl { get; set; } = DefaultBackendUrl;
    public string SiteUrl { get; set; } = "https://velrivio.example";
    public int RamMb { get; set; } = 4 * 1024;
    public int DownloadParallelism { get; set; } = 12;
    /// <summary>
    /// Load always replaces this with the resolved language, so "uk" holds only for instances made
    /// directly.
    /// </summary>
    public string Language { get; set; } = "uk";

    public string? DiagProfile { get; set; }
    public string JavaPath { get; set; } = "";
    public string UpdateChannel { get; set; } = "stable";
    public string UpdateFeedUrl { get; set; } = "https://velrivio.example/downloads/latest.json";
    /// <summary>The game install folder; defaults to <see cref="DefaultInstallPath"/>.</summary>
    public string InstallPath { get; set; } = DefaultInstallPath();
    /// <summary>Last selected server, by its backend id.</summary>
    public string LastServerId { get; set; } = "";
    /// <summary>
    /// Crash report mode: "auto", "yes" or "no".
    /// </summary>
    public string CrashReports { get; set; } = "auto";
    /// <summary>
    /// Usage statistics (anonymous telemetry), sent to the backend unless switched off.
    /// </summary>
    public bool UsageStatistics { get; set; } = true;
    /// <summary>
    /// Whether <see cref="UsageStatistics"/> is known to match what the backend records for
    /// this installation.
    /// </summary>
    public bool UsageStatisticsSynced { get; set; } = true;
    /// <summary>
    /// Random identifier of this launcher installation, assigned on first run
    /// and sent with usage reports.
    /// </summary>
    public string AnalyticsInstallId { get; set; } = "";

    /// <summary>
    /// Public keys the launcher trusts a manifest and the update feed to be signed with, keyed by KeyId, defaulting to <see cref="BuiltinKeys.Active"/> and rebuilt on load by <see cref="ApplyPinPolicy(LauncherSettings, bool)"/>.
    /// </summary>
    public Dictionary<string, string> PinnedKeys { get; set; } = new(BuiltinKeys.Active);

    /// <summary>
    /// True when no settings file existed at load, or the file held no valid
    /// analytics identifier. Not saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FirstRun { get; private set; }

    /// <summary>
    /// The launcher's data directory under the user's application data.
    /// </summary>
    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "VelriVio");

    public static string DefaultInstallPath() => Path.Combine(AppDataDir, "game");

    private static string FilePath => Path.Combine(AppDataDir, "settings.json");

    public static LauncherSettings Load() => Load(FilePath, ResolveLanguage);

    /// <summary>
    /// Reads the settings from <paramref name="filePath"/>. A missing file gives
    /// defaults with a new analytics identifier, marked as a first run, which are
    /// written right away; a file that is not valid JSON gives the same defaults
    /// without being overwritten. A language the file does not name validly is
    /// resolved and written back.
    /// </summary>
    public static LauncherSettings Load(string filePath, Func<string?, string> resolveLanguage)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var raw = File.ReadAllText(filePath);
                // A file holding JSON null deserializes to null and falls back to defaults.
                var loaded = JsonSerializer.Deserialize<LauncherSettings>(raw, Json.Options)
                    ?? new LauncherSettings();
                // Custom pins are kept only when the variable is exactly "1".
                ApplyPinPolicy(loaded, Environment.GetEnvironmentVariable(AllowCustomPinsEnv) == "1");
                // Read from the raw text, not the deserialized object, so an absent or invalid
                // value is not mistaken for the class default.
                var saved = SavedLanguage(raw);
                loaded.Language = resolveLanguage(saved);
                // A resolved fallback is written back so later starts read it
                // as the saved language.
                if (Languages.Find(saved) is null)
                    PersistSettings(filePath, () => WithLanguage(raw, loaded.Language));
                // Runs after the language write-back and rereads the file, so that write is kept.
                EnsureAnalyticsId(filePath, loaded);
                return loaded;
            }
        }
        catch (JsonException)
        {
            // Invalid JSON gives defaults that are not saved, so the broken file stays and
            // FirstRun stays false.
            return Fresh();
        }
        var settings = Fresh();
        // No settings file yet: this is a first run.
        settings.FirstRun = true;
        // The whole default object is written, including its new analytics id.
        PersistSettings(filePath, settings.Serialize);
        return settings;

        LauncherSettings Fresh() => new()
        {
            Language = resolveLanguage(null),
            AnalyticsInstallId = Guid.NewGuid().ToString("D")
        };
    }

    /// <summary>
    /// The settings JSON with Language set: every property of that name, under
    /// any capitalization, is removed and one is written under the serializer's
    /// naming. All other properties are copied as they were, including fields
    /// this version of the launcher does not know.
    /// </summary>
    public static string WithLanguage(string settingsJson, string language)
    {
        // A root that is not an object makes AsObject throw InvalidOperationException, which
        // PersistSettings catches and logs.
        var obj = JsonNode.Parse(settingsJson)?.AsObject() ?? new JsonObject();
        // ToList takes the names first, because the object cannot be changed while it is
        // enumerated.
        foreach (var name in obj.Select(p => p.Key)
                     .Where(k => string.Equals(k, nameof(Language), StringComparison.OrdinalIgnoreCase))
                     .ToList())
            obj.Remove(name);
        obj[Json.Options.PropertyNamingPolicy?.ConvertName(nameof(Language)) ?? nameof(Language)] = language;
        // The written file is indented whatever Json.Options says.
        return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Gives loaded settings a fresh analytics identifier when the one they hold
    /// is not a valid GUID, marks the start as a first run and writes the new
    /// identifier back into the settings file.
    /// </summary>
    private static void EnsureAnalyticsId(string filePath, LauncherSettings loaded)
    {
        // An empty or missing id fails the parse and is replaced.
        if (System.Guid.TryParse(loaded.AnalyticsInstallId, out _)) return;
        loaded.AnalyticsInstallId = System.Guid.NewGuid().ToString("D");
        loaded.FirstRun = true;
        PersistSettings(filePath, () =>
        {
            // Reads the current file rather than the original raw text, so a language written back
            // earlier in Load survives.
            var obj = JsonNode.Parse(File.ReadAllText(filePath))?.AsObject() ?? new JsonObject();
            foreach (var name in obj.Select(p => p.Key)
                         .Where(k => string.Equals(k, "AnalyticsInstallId", StringComparison.OrdinalIgnoreCase))
                         .ToList())
                obj.Remove(name);
            obj[Json.Options.PropertyNamingPolicy?.ConvertName("AnalyticsInstallId") ?? "AnalyticsInstallId"]
                = loaded.AnalyticsInstallId;
            return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        });
    }

    /// <summary>
    /// Writes content to the settings file. A failure is logged rather than
    /// thrown, so a locked or unwritable file does not stop the launcher from
    /// starting; the value is resolved again on the next start.
    /// </summary>
    private static void PersistSettings(string filePath, Func<string> content)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (directory is { Length: > 0 }) Directory.CreateDirectory(directory);
            File.WriteAllText(filePath, content());
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Every write in Load goes through here, including the analytics id and the first full
            // write, under this one message.
            LauncherLog.Warn("Could not save the first-start language", ex);
        }
    }

    public static string ResolveLanguage(string? saved, CultureInfo osUi) =>
        Languages.Resolve(saved, osUi).Code;

    /// <summary>
    /// A valid saved language wins. Otherwise the OS's preferred languages are tried, then the
    /// current UI culture.
    /// </summary>
    public static string ResolveLanguage(string? saved) =>
        Languages.Find(saved)?.Code
        ?? Languages.Resolve(null, OsLanguages.Preferred(), CultureInfo.CurrentUICulture).Code;

    /// <summary>
    /// The Language string in a settings file, under any capitalization the file
    /// holds it under, or null when there is none.
    /// </summary>
    public static string? SavedLanguage(string settingsJson)
    {
        using var doc = JsonDocument.Parse(settingsJson);
        // An array or scalar root counts the same as having no language.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (string.Equals(prop.Name, nameof(Language), StringComparison.OrdinalIgnoreCase)
                && prop.Value.ValueKind == JsonValueKind.String)
                return prop.Value.GetString();
        return null;
    }

    /// <summary>
    /// Rebuilds <see cref="PinnedKeys"/>: the keys loaded from disk are kept only when <paramref name="allowCustom"/> is true, this build's manifest keys are laid over them, and any of <see cref="BuiltinKeys.Revoked"/>' KeyIds are removed at the very end so a revoked key can never be trusted regardless of what the file records.
    /// </summary>
    public static void ApplyPinPolicy(LauncherSettings loaded, bool allowCustom) =>
        ApplyPinPolicy(loaded, allowCustom, BuiltinKeys.Manifest, BuiltinKeys.Revoked);

    public static void ApplyPinPolicy(LauncherSettings loaded, bool allowCustom,
        IReadOnlyDictionary<string, string> builtin, IReadOnlySet<string> revoked)
    {
        // A copy is made, so the dictionary read from disk is never changed in place.
        var effective = allowCustom
            ? new Dictionary<string, string>(loaded.PinnedKeys)
            : new Dictionary<string, string>();
        // A built-in key replaces a file entry with the same KeyId.
        foreach (var (id, pubKey) in builtin) effective[id] = pubKey;
        // Removed last so no earlier step can put a revoked key back.
        foreach (var id in revoked) effective.Remove(id);
        loaded.PinnedKeys = effective;
    }

    public void Save()
    {
        // Save always writes to the default path, not to a path given to Load.
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(FilePath, Serialize());
    }

    private string Serialize() => JsonSerializer.Serialize(this, new JsonSerializerOptions(Json.Options)
    { WriteIndented = true });
}
