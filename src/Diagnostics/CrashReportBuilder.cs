using System.Text.RegularExpressions;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// Builds the crash-report payload. Two kinds: a Minecraft process that crashed, or a
/// launcher exception the player chose to report.
/// </summary>
public static class CrashReportBuilder
{
    /// <summary>Report for a crashed Minecraft process, redacted and capped.</summary>
    public static CrashReportUpload Build(LaunchSession session, CrashInfo crash,
        string launcherVersion, PlatformInfo platform, bool auto = false)
    {
        // The header is part of the redacted text, so the crash file name passes through the same
        // scrub.
        var header = $"VelriVio launcher {launcherVersion} · {platform.Os}/{platform.Arch} · {crash.Kind}" +
                     (crash.ExitCode is { } ec ? $" · exit {ec}" : "") +
                     (crash.SourceFile is { } sf ? $" · {Path.GetFileName(sf)}" : "") + "\n\n";
        // Versions and the instance's mod list, only when the crash carries artifacts.
        var versions = crash.Artifacts is null ? "" :
            "== versions ==\n" +
            $"launcher {launcherVersion} · {platform.Os}/{platform.Arch} · Minecraft {session.MinecraftVersion ?? "?"} · " +
            $"{session.Loader ?? "?"} {session.LoaderVersion ?? ""} · build {session.BuildId ?? "?"} · shaderPack={crash.ShaderPack ?? "none"}\n" +
            ModList(session.GameDirectory) + "\n";
        // Redacting before Cap means truncation cannot cut a secret into a fragment the value pass
        // would no longer match. Both the session's names and the OS account names are scrubbed.
        var redacted = CrashRedactor.Redact(
            header + crash.RawText + versions, session.Secrets,
            session.Names.Concat(CrashRedactor.LocalNames()));

        // Only Report is redacted and capped; the other fields go as given, apart from the Trim
        // limits. Auto false is sent as null.
        return new CrashReportUpload(
            Kind: crash.Kind,
            ExitCode: crash.ExitCode,
            LauncherVersion: Trim(launcherVersion, 32),
            Os: platform.Os,
            Arch: Trim(platform.Arch, 16),
            ServerId: session.ServerId,
            BuildId: session.BuildId,
            MinecraftVersion: session.MinecraftVersion,
            Loader: session.Loader,
            LoaderVersion: session.LoaderVersion,
            Report: CrashRedactor.Cap(redacted),
            OccurredAt: DateTimeOffset.UtcNow,
            Auto: auto ? true : null,
            ShaderPack: crash.ShaderPack,
            Artifacts: crash.Artifacts,
            Gpu: Gpu(crash.RawText),
            ClientVersion: ClientVersion(session.GameDirectory));
    }

    /// <summary>
    /// The graphics card named in the log, if any: the first of four known spellings,
    /// trimmed and capped at 120 characters.
    /// </summary>
    public static string? Gpu(string text)
    {
        // Patterns are tried in this order: an earlier pattern wins even when a later one matches
        // earlier in the text.
        foreach (var pattern in new[]
        {
            @"Backend API:\s*(.+)",
            @"Graphics card #0 name:\s*(.+)",
            @"GL_RENDERER[:=]\s*(.+)",
            @"OpenGL Renderer[:=]\s*(.+)",
        })
        {
            // Without Multiline, . stops at \n, so the capture is the rest of that line; Trim also
            // drops a trailing \r.
            var match = Regex.Match(text, pattern);
            if (match.Success)
            {
                var value = match.Groups[1].Value.Trim();
                return value.Length <= 120 ? value : value[..120];
            }
        }

        return null;
    }

    /// <summary>
    /// The version of the launcher's own client mod, read from the name of its jar in the
    /// instance's mods folder; null when there is none.
    /// </summary>
    public static string? ClientVersion(string gameDir)
    {
        try
        {
            var modsDir = Path.Combine(gameDir, "mods");
            if (!Directory.Exists(modsDir)) return null;
            foreach (var jar in Directory.EnumerateFiles(modsDir, "velrivio-client-*.jar"))
            {
                // Needs three numeric parts: velrivio-client-1.4.2+mc1.21.jar yields
                // "1.4.2+mc1.21". A jar without such a version is passed over.
                var m = Regex.Match(Path.GetFileName(jar), @"-(\d+\.\d+\.\d+[A-Za-z0-9.+-]*)\.jar$");
                if (!m.Success) continue;
                return m.Groups[1].Value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // the version is optional, not the report
        }
        return null;
    }

    /// <summary>
    /// This instance's mod list: jar file names only, sorted.
    /// </summary>
    private static string ModList(string gameDir)
    {
        try
        {
            var modsDir = Path.Combine(gameDir, "mods");
            if (!Directory.Exists(modsDir)) return "mods: none";
            // A case-insensitive sort keeps the list the same whatever order the file system
            // returns.
            var jars = Directory.EnumerateFiles(modsDir, "*.jar").Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            return $"mods ({jars.Count}): {string.Join(", ", jars)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "mods: unreadable";
        }
    }

    /// <summary>
    /// A launcher exception the player chose to report: exception type + message, then the
    /// log tail, all redacted.
    /// </summary>
    public static CrashReportUpload BuildLauncherException(string context, Exception ex,
        string launcherVersion, PlatformInfo platform, IEnumerable<string> secrets, string logTail)
    {
        // Exception.ToString() carries the type, message, stack trace and inner exceptions.
        var header = $"VelriVio launcher {launcherVersion} · {platform.Os}/{platform.Arch} · launcher-exception · {context}\n\n" +
                     $"== exception ==\n{ex}\n\n" +
                     (string.IsNullOrWhiteSpace(logTail) ? "" : "== launcher.log (tail) ==\n" + logTail + "\n");
        // Redact before the cap.
        var redacted = CrashRedactor.Redact(header, secrets, CrashRedactor.LocalNames());
        return new CrashReportUpload("launcher-exception", null, Trim(launcherVersion, 32), platform.Os, Trim(platform.Arch, 16),
            null, null, null, null, null, CrashRedactor.Cap(redacted), DateTimeOffset.UtcNow,
            Auto: null, ShaderPack: null, Artifacts: new[] { "exception", "launcher.log" }, Gpu: null, ClientVersion: null);
    }

    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];
}
