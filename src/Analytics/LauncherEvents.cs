/*
 * Turns raw launcher inputs into telemetry events whose properties are normalised, bounded and
 * free of free-form text. Each public builder runs its arguments through the sanitising helpers
 * (Token, Version, Language, SettingValue, Pick and the numeric wrappers N, B and Small) and hands
 * the named pairs to E, which keeps only the non-null ones. Names and Essential list the event
 * names, and IsEssential decides per event whether opt-out may drop it. The envelope helpers
 * report coarse platform facts, and CrashHash reduces a crash report to a short digest that groups
 * crashes by stack shape.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Analytics;

/// The launcher event vocabulary. `props` are built with only allow-listed fields present;
/// the values are already JSON nodes (numbers and strings), produced by the sanitising
/// constructors below.
public static partial class LauncherEvents
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// The ordinal comparer makes membership exact and case-sensitive, so "Launcher.Start" would
    /// not match "launcher.start".
    /// </summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        "launcher.install", "launcher.first_run", "launcher.start", "launcher.exit",
        "launcher.uninstall", "launcher.self_update_start", "launcher.self_update_finish",
        "launcher.self_update_fail", "launcher.login_view", "launcher.login", "launcher.logout",
        "launcher.msa_link_start", "launcher.msa_link_finish", "launcher.msa_link_fail",
        "launcher.two_factor_prompt", "launcher.two_factor_result", "launcher.screen_view",
        "launcher.button_click", "launcher.news_click", "launcher.banner_click",
        "launcher.server_card_click", "launcher.search", "launcher.download_start",
        "launcher.download_progress_sample", "launcher.download_finish", "launcher.download_fail",
        "launcher.verify", "launcher.disk_space_warning", "launcher.play_click",
        "launcher.java_resolve", "launcher.game_start", "launcher.game_ready", "launcher.game_exit",
        "launcher.setting_change", "launcher.shop_view", "launcher.shop_item_view",
        "launcher.shop_checkout_start", "launcher.error_shown", "launcher.offline_mode",
        "client.crash",
    };

    /// Never dropped by opt-out.
    public static readonly IReadOnlySet<string> Essential = new HashSet<string>(StringComparer.Ordinal)
    {
        "client.crash",
        "launcher.self_update_fail",
        "launcher.download_fail",
        "launcher.game_exit",
    };

    /// <summary>
    /// Used as the allow-list for error_class through Pick; "unknown" is both a member and the
    /// fallback, so any unlisted class reports as "unknown".
    /// </summary>
    public static readonly IReadOnlyList<string> ErrorClasses =
    [
        "network", "timeout", "dns", "tls", "http_4xx", "http_5xx", "disk_full",
        "permission", "sha_mismatch", "cancelled", "corrupt", "unknown",
    ];

    /// <summary>
    /// SettingChange reports any key outside this list as "other", so a new setting needs adding
    /// here to be told apart.
    /// </summary>
    public static readonly IReadOnlyList<string> SettingKeys =
    [
        "ram_mb", "java_path", "java_args", "language", "theme", "close_on_play",
        "keep_open", "telemetry_opt_out", "auto_update", "channel", "game_dir",
        "window_size", "other",
    ];

    /// Essential events ignore opt-out; `launcher.game_exit` only counts as essential when it
    /// reports a crash. Everything else honours the setting.
    public static bool IsEssential(string name, JsonObject props) => Essential.Contains(name) &&
        (name != "launcher.game_exit" ||
         props["crash"] is JsonValue v && v.TryGetValue<bool>(out var crash) && crash);

    /// <summary>
    /// Trims, lowercases, replaces each character outside a-z, 0-9, ':', '_', '-' and '.' with '_',
    /// and keeps at most 64 characters; for example " Main Menu! " becomes "main_menu_". Null or
    /// whitespace-only input gives null, so E omits the property.
    /// </summary>
    public static string? Token(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var chars = value.Trim().ToLowerInvariant()
            .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is ':' or '_' or '-' or '.'
                ? c : '_')
            .Take(64).ToArray();
        return chars.Length == 0 ? null : new string(chars);
    }

    /// <summary>
    /// Unlike Token this drops disallowed characters instead of replacing them and keeps case, so
    /// "1.2.3 (Beta)" becomes "1.2.3Beta". Input made only of disallowed characters gives null,
    /// which callers either omit or replace with "0".
    /// </summary>
    public static string? Version(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var chars = value.Where(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
            (c >= '0' && c <= '9') || c is '.' or '-' or '+' or '_').Take(64).ToArray();
        return chars.Length == 0 ? null : new string(chars);
    }

    /// <summary>
    /// Only bools, ints, longs and short strings of ASCII letters, digits and '_', '+', '-', '.'
    /// survive; a path such as "C:\Java" or any other type maps to null, so E leaves that old or
    /// new value out.
    /// </summary>
    public static JsonNode? SettingValue(object? value) => value switch
    {
        null => null,
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long l => JsonValue.Create(l),
        string s when s.Length <= 64 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '+' or '-' or '.')
            => JsonValue.Create(s),
        _ => null,
    };

    /// <summary>
    /// The code is trimmed and lowercased before matching, so " en-US " reports as "en-us", while
    /// "english" fails the pattern and gives null.
    /// </summary>
    public static string? Language(string? code)
    {
        var c = code?.Trim().ToLowerInvariant();
        return c != null && LanguageRx().IsMatch(c) ? c : null;
    }
    [GeneratedRegex(@"^[a-z]{2,3}([_-][a-z0-9]{2,8})?$")] private static partial Regex LanguageRx();

    // ── envelope-level helpers ────────────────────────────────────────────────

    public static string Os() => OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other";

    /// <summary>
    /// Reads the operating system's architecture rather than the process's, and maps anything
    /// besides x64, Arm64 and x86 to "other".
    /// </summary>
    public static string Arch() => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        System.Runtime.InteropServices.Architecture.X86 => "x86",
        _ => "other",
    };

    /// <summary>
    /// Runs the OS version string through Version, so a dotted form such as "10.0.19045.0" passes
    /// unchanged.
    /// </summary>
    public static string? OsVersion() => Version(Environment.OSVersion.Version.ToString());

    /// Total RAM is coarse (nearest 1 GiB) so the dimension can't identify anyone.
    public static long? RamTotalMb()
    {
        // This is the memory the garbage collector reports as available, not necessarily the
        // machine's physical total.
        var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Rounds to whole GiB before converting to MB; about 16.4e9 bytes is 15.27 GiB, rounds to
        // 15 and reports 15360. Zero or negative gives null and the field is omitted.
        return total <= 0 ? null : (long)(Math.Round(total / 1_073_741_824.0) * 1024);
    }

    // ── builders ──────────────────────────────────────────────────────────────

    private static TelemetryEvent E(string name, params (string K, JsonNode? V)[] props)
    {
        // Null values are skipped, so a property that failed sanitising is absent rather than sent
        // as JSON null; properties keep the order the builder lists them in.
        var p = new JsonObject();
        foreach (var (k, v) in props) if (v != null) p[k] = v;
        return new TelemetryEvent(name, p);
    }

    /// <summary>
    /// Negative counts and durations clamp to 0, so -5 reports as 0; ints passed here widen to
    /// long.
    /// </summary>
    private static JsonNode? N(long? v) => v.HasValue ? JsonValue.Create(Math.Max(0L, v.Value)) : null;
    private static JsonNode? S(string? v) => v is null ? null : JsonValue.Create(v);
    private static JsonNode? B(bool? v) => v.HasValue ? JsonValue.Create(v.Value) : null;
    /// <summary>
    /// Clamps to 0..1000, so a position or retry count of 1500 reports as 1000.
    /// </summary>
    private static JsonNode? Small(int? v) => v.HasValue ? JsonValue.Create(Math.Clamp(v.Value, 0, 1000)) : null;

    /// The value when it is allow-listed, otherwise the fallback.
    private static string Pick(string? value, string fallback, IEnumerable<string> allowed) =>
        value != null && allowed.Contains(value) ? value : fallback;

    /// <summary>
    /// The fallback is returned for null or unlisted values whether or not it appears in the
    /// allowed list; several callers also list it there.
    /// </summary>
    private static string Pick(string? value, string fallback, params string[] allowed) =>
        Pick(value, fallback, (IEnumerable<string>)allowed);

    /// <summary>
    /// Falls back to "0" when Version strips the whole launcher version, so launcher_version is
    /// always present; an invalid language is simply omitted.
    /// </summary>
    public static TelemetryEvent FirstRun(string launcherVersion, string? language) =>
        E("launcher.first_run",
            ("launcher_version", S(Version(launcherVersion) ?? "0")), ("os", S(Os())),
            ("os_version", S(OsVersion())), ("arch", S(Arch())), ("language", S(Language(language))));

    /// <summary>
    /// The warm flag becomes mode "warm" or "cold"; ram_total_mb is omitted when RamTotalMb returns
    /// null.
    /// </summary>
    public static TelemetryEvent Start(string launcherVersion, bool warm, long? startupMs, string? language) =>
        E("launcher.start",
            ("launcher_version", S(Version(launcherVersion) ?? "0")), ("mode", S(warm ? "warm" : "cold")),
            ("startup_ms", N(startupMs)), ("os", S(Os())), ("os_version", S(OsVersion())),
            ("arch", S(Arch())), ("language", S(Language(language))), ("ram_total_mb", N(RamTotalMb())));

    /// <summary>
    /// Any reason outside the listed ones, including null, reports as "other".
    /// </summary>
    public static TelemetryEvent Exit(long uptimeS, string? reason) =>
        E("launcher.exit", ("uptime_s", N(uptimeS)),
            ("reason", S(Pick(reason, "other", "user", "update", "crash", "system", "game_start", "other"))));

    public static TelemetryEvent SelfUpdateStart(string from, string to, string? channel) =>
        E("launcher.self_update_start", ("from_version", S(Version(from) ?? "0")),
            ("to_version", S(Version(to) ?? "0")), ("channel", S(Token(channel))));

    public static TelemetryEvent SelfUpdateFinish(string from, string to, long? durationMs) =>
        E("launcher.self_update_finish", ("from_version", S(Version(from) ?? "0")),
            ("to_version", S(Version(to) ?? "0")), ("duration_ms", N(durationMs)));

    /// <summary>
    /// Unlike from_version, to_version has no "0" fallback and is omitted when unreadable; a null
    /// stage is omitted, while an unrecognised stage reports as "download".
    /// </summary>
    public static TelemetryEvent SelfUpdateFail(string from, string to, string? errorClass, string? stage) =>
        E("launcher.self_update_fail", ("from_version", S(Version(from) ?? "0")),
            ("to_version", S(Version(to))), ("error_class", S(Pick(errorClass, "unknown", ErrorClasses))),
            ("stage", stage == null ? null : S(Pick(stage, "download", "check", "download", "verify", "apply", "restart"))));

    /// <summary>
    /// Keeps only the four known methods, removes duplicates and caps at four; when none match, an
    /// empty array is still sent because the array itself is never null.
    /// </summary>
    public static TelemetryEvent LoginView(params string[] methods) =>
        E("launcher.login_view", ("methods", new JsonArray(methods
            .Where(m => m is "password" or "passkey" or "microsoft" or "code").Distinct().Take(4)
            .Select(m => (JsonNode?)JsonValue.Create(m)).ToArray())));

    /// <summary>
    /// fail_reason is only set on failure and falls back to "unknown"; an unrecognised method
    /// reports as "password".
    /// </summary>
    public static TelemetryEvent Login(string method, bool success, string? failReason = null, long? durationMs = null) =>
        E("launcher.login", ("method", S(Pick(method, "password", "password", "passkey", "microsoft",
                "code", "token_refresh"))),
            ("success", B(success)),
            ("fail_reason", success ? null : S(Pick(failReason, "unknown",
                "invalid_credentials", "two_factor_required", "two_factor_failed", "locked", "banned", "not_confirmed",
                "network", "server_error", "cancelled", "unknown"))),
            ("duration_ms", N(durationMs)));

    public static TelemetryEvent Logout(string? reason) =>
        E("launcher.logout",
            ("reason", S(Pick(reason, "other", "user", "expired", "revoked", "other"))));

    public static TelemetryEvent MsaLinkStart() => E("launcher.msa_link_start");

    public static TelemetryEvent MsaLinkFinish(long? durationMs) =>
        E("launcher.msa_link_finish", ("duration_ms", N(durationMs)));

    public static TelemetryEvent MsaLinkFail(string? reason) =>
        E("launcher.msa_link_fail", ("reason", S(Pick(reason, "unknown",
            "cancelled", "no_license", "xbox_error", "network", "already_linked", "unknown"))));

    /// <summary>
    /// Maps "webauthn" and "passkey" to one factor, and any other value, null included, to "totp".
    /// </summary>
    public static string Factor(string? method) => method switch
    {
        "email" => "email",
        "recovery" => "recovery",
        "webauthn" or "passkey" => "passkey",
        _ => "totp",
    };

    public static TelemetryEvent TwoFactorPrompt(string? method) =>
        E("launcher.two_factor_prompt", ("factor", S(Factor(method))));

    public static TelemetryEvent TwoFactorResult(string? method, bool success) =>
        E("launcher.two_factor_result", ("factor", S(Factor(method))), ("success", B(success)));

    /// <summary>
    /// The duration check uses the raw fromScreen, so a whitespace-only fromScreen omits
    /// from_screen yet still sends from_duration_ms.
    /// </summary>
    public static TelemetryEvent ScreenView(string screen, string? fromScreen, long? fromDurationMs) =>
        E("launcher.screen_view", ("screen", S(Token(screen) ?? "unknown")),
            ("from_screen", S(Token(fromScreen))),
            ("from_duration_ms", fromScreen == null ? null : N(fromDurationMs)));

    public static TelemetryEvent ButtonClick(string screen, string element) =>
        E("launcher.button_click", ("screen", S(Token(screen) ?? "unknown")), ("element", S(Token(element) ?? "unknown")));

    public static TelemetryEvent NewsClick(string newsId, int? position, string? screen) =>
        E("launcher.news_click", ("news_id", S(Token(newsId) ?? "unknown")),
            ("position", Small(position)), ("screen", S(Token(screen))));

    public static TelemetryEvent ServerCardClick(string server, int? position) =>
        E("launcher.server_card_click", ("server", S(Token(server) ?? "unknown")), ("position", Small(position)));

    /// <summary>
    /// Any unlisted or null download kind reports as "game".
    /// </summary>
    private static string Kind(string? kind) =>
        Pick(kind, "game", "game", "java", "assets", "libraries", "mods", "launcher");

    public static TelemetryEvent DownloadStart(string kind, int? files, long? bytes, string? cdnNode) =>
        E("launcher.download_start", ("kind", S(Kind(kind))), ("files", N(files)),
            ("bytes", N(bytes)), ("cdn_node", S(Token(cdnNode))));

    public static TelemetryEvent DownloadProgressSample(string kind, long bytesDone, long? bytesTotal,
        long? speedBps, string? cdnNode) =>
        E("launcher.download_progress_sample", ("kind", S(Kind(kind))), ("bytes_done", N(bytesDone)),
            ("bytes_total", N(bytesTotal)), ("speed_bps", N(speedBps)), ("cdn_node", S(Token(cdnNode))));

    public static TelemetryEvent DownloadFinish(string kind, long durationMs, int? files, long? bytes,
        long? speedBps, int? retries, string? cdnNode) =>
        E("launcher.download_finish", ("kind", S(Kind(kind))), ("files", N(files)), ("bytes", N(bytes)),
            ("duration_ms", N(durationMs)), ("speed_bps", N(speedBps)), ("retries", Small(retries)),
            ("cdn_node", S(Token(cdnNode))));

    /// <summary>
    /// http_status is sent only for codes from 100 to 599; anything else is omitted.
    /// </summary>
    public static TelemetryEvent DownloadFail(string kind, string errorClass, int? httpStatus, int? retries,
        long? bytesDone, string? cdnNode) =>
        E("launcher.download_fail", ("kind", S(Kind(kind))),
            ("error_class", S(Pick(errorClass, "unknown", ErrorClasses))),
            ("http_status", httpStatus is >= 100 and <= 599 ? JsonValue.Create(httpStatus.Value) : null),
            ("retries", Small(retries)), ("bytes_done", N(bytesDone)), ("cdn_node", S(Token(cdnNode))));

    public static TelemetryEvent Verify(int filesChecked, int mismatches, bool? repaired, long? durationMs) =>
        E("launcher.verify", ("files_checked", N(filesChecked)), ("mismatches", N(mismatches)),
            ("repaired", B(repaired)), ("duration_ms", N(durationMs)));

    /// <summary>
    /// Integer division floors to whole MiB, so 1_572_864 bytes reports as 1; negative values then
    /// clamp to 0 in N.
    /// </summary>
    public static TelemetryEvent DiskSpaceWarning(long freeBytes, long requiredBytes) =>
        E("launcher.disk_space_warning", ("free_mb", N(freeBytes / 1_048_576)), ("required_mb", N(requiredBytes / 1_048_576)));

    public static TelemetryEvent PlayClick(string? server, string? screen) =>
        E("launcher.play_click", ("server", S(Token(server))), ("screen", S(Token(screen))));

    /// <summary>
    /// An unrecognised source reports as "downloaded"; success is always present because it is not
    /// nullable.
    /// </summary>
    public static TelemetryEvent JavaResolve(string source, bool success, string? javaVersion, long? durationMs) =>
        E("launcher.java_resolve", ("source", S(Pick(source, "downloaded", "bundled", "system", "custom", "downloaded"))),
            ("java_version", S(Version(javaVersion))), ("duration_ms", N(durationMs)), ("success", B(success)));

    public static TelemetryEvent GameStart(string server, int? ramMb, string? jvmProfile, string? javaVersion) =>
        E("launcher.game_start", ("server", S(Token(server))), ("ram_mb", N(ramMb)),
            ("jvm_profile", S(Pick(jvmProfile, "default", "default", "low", "high", "custom"))),
            ("java_version", S(Version(javaVersion))));

    public static TelemetryEvent GameReady(long timeToMenuMs, string? server) =>
        E("launcher.game_ready", ("time_to_menu_ms", N(timeToMenuMs)), ("server", S(Token(server))));

    /// <summary>
    /// The exit code is clamped to the range from int.MinValue to uint.MaxValue so both signed and
    /// unsigned 32-bit codes pass unchanged. The crash flag set here is what IsEssential reads to
    /// keep this event despite opt-out, and the crash hash is kept only if it is 16 to 64 lowercase
    /// hex characters.
    /// </summary>
    public static TelemetryEvent GameExit(long exitCode, bool crash, long? sessionS, string? crashHash, string? server) =>
        E("launcher.game_exit", ("exit_code", JsonValue.Create(Math.Clamp(exitCode, int.MinValue, uint.MaxValue))),
            ("session_s", N(sessionS)), ("crash", B(crash)),
            ("crash_report_hash", crashHash != null && HexHashRx().IsMatch(crashHash) ? S(crashHash) : null),
            ("server", S(Token(server))));

    /// <summary>
    /// stack_hash passes the same hex check as GameExit's crash hash; a negative client timestamp
    /// clamps to 0.
    /// </summary>
    public static TelemetryEvent ClientCrash(string? stackHash, string? buildId, long clientTs) =>
        E("client.crash", ("client_ts", N(clientTs)),
            ("stack_hash", S(stackHash != null && HexHashRx().IsMatch(stackHash) ? stackHash : null)),
            ("build", S(Token(buildId))));

    /// <summary>
    /// Old and new values go through SettingValue, so unsupported values are dropped while the key
    /// is still reported.
    /// </summary>
    public static TelemetryEvent SettingChange(string key, object? oldValue, object? newValue) =>
        E("launcher.setting_change", ("key", S(Pick(key, "other", SettingKeys))),
            ("old", SettingValue(oldValue)), ("new", SettingValue(newValue)));

    public static TelemetryEvent ErrorShown(string code, string? screen) =>
        E("launcher.error_shown", ("code", S(Token(code) ?? "unknown")), ("screen", S(Token(screen))));

    public static TelemetryEvent OfflineMode(string? reason) =>
        E("launcher.offline_mode", ("reason", S(Pick(reason, "other", "no_network", "api_down", "user", "other"))));

    /// <summary>
    /// Lowercase hex only, so the 32-character output of CrashHash always passes.
    /// </summary>
    [GeneratedRegex(@"^[a-f0-9]{16,64}$")] private static partial Regex HexHashRx();
    /// <summary>
    /// Matches lines that begin with a dotted name ending in Exception or Error, such as
    /// "java.lang.NullPointerException: msg".
    /// </summary>
    [GeneratedRegex(@"^[\w.$]+(Exception|Error)\b")] private static partial Regex ExceptionLineRx();
    [GeneratedRegex(@"\d+")] private static partial Regex DigitsRx();

    /// sha256 of the top stack lines only (exception lines, "at " frames and "Caused by:" lines,
    /// first 40), digits normalised so the hash groups by stack shape, not instance data. With no
    /// such lines the kind and exit code are hashed instead. Lowercase hex, first 32.
    public static string CrashHash(string? report, string kind, int? exitCode)
    {
        // Trimming also removes a trailing '\r', so CRLF reports hash the same as LF ones.
        // Replacing digit runs with '#' turns "at a.B.c(B.java:42)" into "at a.B.c(B.java:#)", so
        // line numbers and counters do not split otherwise identical stacks.
        var frames = (report ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("at ", StringComparison.Ordinal) || l.StartsWith("Caused by:", StringComparison.Ordinal) ||
                        ExceptionLineRx().IsMatch(l))
            .Take(40)
            .Select(l => DigitsRx().Replace(l, "#"));
        var key = string.Join('\n', frames);
        // With no matching lines the key becomes the kind and exit code, for example "oom:137", or
        // "oom:" when the exit code is null.
        if (key.Length == 0) key = $"{kind}:{exitCode}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The SHA-256 digest is 64 hex characters; only the first 32 are kept.
        return Convert.ToHexStringLower(hash)[..32];
    }
}
