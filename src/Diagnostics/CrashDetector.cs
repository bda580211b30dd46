using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// Turns a game's exit code and what it left behind into a story the user can read.
///
/// Sources, asked of the game's own writes rather than ours: a crash report Minecraft wrote
/// on its way down, a hotspot error log (hs_err_pid*.log) the JVM wrote when the JVM itself fell
/// over, the operating system's crash report, and the game log's tail, which at least says how
/// far the game got. A user-caused stop that leaves no crash report yields null.
/// </summary>
public static partial class CrashDetector
{
    /// <summary>How much of the game log a report tails.</summary>
    public const int LogTailLines = 400;

    /// <summary>How much of any one source a report may carry - several files can be a lot of text.</summary>
    public const int SectionBytes = 65_536;

    /// <summary>The hs_err a crash usually comes with is mostly per-thread unwind spill; keep more of it.</summary>
    public const int HsErrBytes = 196_608;

    /// <summary>How long to wait for the operating system to write its crash report.</summary>
    public static readonly TimeSpan OsReportWait = TimeSpan.FromSeconds(15);

    /// <summary>How often to look for the operating system's crash report while waiting.</summary>
    public static readonly TimeSpan OsReportPoll = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Whether an exit code means the user (or something acting for the user) stopped the game:
    /// 130 (SIGINT), 137 (SIGKILL), 143 (SIGTERM), -1, and the Windows Ctrl+C / close exit
    /// 0xC000013A (-1073741510).
    /// </summary>
    public static bool IsUserTermination(int code) => code is 130 or 137 or 143 or -1 or -1073741510;

    /// <summary>
    /// What the game could say for itself: the newest crash report, else the newest hs_err log,
    /// else - for an exit that is neither clean nor user-caused - the game log's tail.
    /// </summary>
    public static CrashInfo? Detect(string gameDir, DateTimeOffset startedAt, int exitCode)
    {
        // Files last written up to two seconds before the recorded start still count; anything
        // older is taken to belong to an earlier run.
        var since = startedAt.UtcDateTime.AddSeconds(-2);

        // A crash report wins over an hs_err log, and either is reported even when the exit code
        // is 0 or user-caused.
        var crash = Newest(Path.Combine(gameDir, "crash-reports"), "crash-*.txt", since);
        if (crash != null)
        {
            return new CrashInfo("crash-report", exitCode, crash, ReadShared(crash));
        }

        var hs = Newest(gameDir, "hs_err_pid*.log", since);
        if (hs != null)
        {
            return new CrashInfo("jvm-crash", exitCode, hs, HsErrCompactor.Compact(ReadShared(hs)));
        }

        // Only reached when neither a crash report nor an hs_err log was written since the start.
        if (exitCode == 0 || IsUserTermination(exitCode))
        {
            return null;
        }

        // latest.log is tried before launcher-game.log, and a log not written since the start is
        // passed over.
        foreach (var log in new[] { Path.Combine(gameDir, "logs", "latest.log"), Path.Combine(gameDir, "launcher-game.log") })
        {
            if (File.Exists(log) && File.GetLastWriteTimeUtc(log) >= since)
            {
                // Chat is stripped before tailing, so the 400 lines are all non-chat lines.
                return new CrashInfo("exit-code", exitCode, log, Tail(StripChat(ReadShared(log)), LogTailLines));
            }
        }

        return new CrashInfo("exit-code", exitCode, null, $"The game exited with code {exitCode} and wrote no log.");
    }

    /// <summary>
    /// Everything still on disk about a crash: what <see cref="Detect"/> found, plus the other
    /// crash sources - crash report, hs_err, the operating system's report and the game log's
    /// tail - each as its own section, and the configured shader pack.
    /// </summary>
    public static CrashInfo? Collect(string gameDir, DateTimeOffset startedAt, int exitCode)
    {
        var since = startedAt.UtcDateTime.AddSeconds(-2);
        var info = Detect(gameDir, startedAt, exitCode);

        // Each of these returns null off its own platform, so at most one can find anything.
        var os = MacIps(since) ?? WindowsWer(since);
        if (os == null && exitCode != 0 && !IsUserTermination(exitCode))
        {
            // The operating system writes its report with a delay; wait a bounded while for it.
            if (OperatingSystem.IsMacOS() || OperatingSystem.IsWindows())
            {
                // At most 15 s / 0.5 s = 30 sleeps, and they block the calling thread.
                for (var waited = TimeSpan.Zero; os == null && waited < OsReportWait; waited += OsReportPoll)
                {
                    Thread.Sleep(OsReportPoll);
                    os = MacIps(since) ?? WindowsWer(since);
                }
            }
        }
        if (info == null && os == null)
        {
            return null;
        }

        // When info is null, os is not, so the OS report becomes the source with empty text.
        // Append skips empty text, so that report shows up only in its own section below.
        info ??= new CrashInfo("jvm-crash", exitCode, os!.Value.Path, "");

        var sb = new StringBuilder();
        var artifacts = new List<string>();
        var crash = Newest(Path.Combine(gameDir, "crash-reports"), "crash-*.txt", since);
        var hs = Newest(gameDir, "hs_err_pid*.log", since);
        string crashName;
        switch (info.Kind)
        {
            case "crash-report": crashName = "crash-report"; break;
            // The guard separates a real hs_err source from the OS-report fallback above, which
            // also has Kind jvm-crash.
            case "jvm-crash" when info.SourceFile == hs: crashName = "hs_err"; break;
            default: crashName = "latest.log"; break;
        }
        Append(crashName, info.SourceFile is { } s ? Path.GetFileName(s) : "exit code",
               CrashRedactor.Cap(info.RawText, info.SourceFile == hs ? HsErrBytes : 160 * 1024));
        // The primary source already has a section, so it is not written twice.
        if (crash is not null && info.SourceFile != crash)
        {
            Append("crash-report", Path.GetFileName(crash), Head(ReadShared(crash), SectionBytes));
        }
        if (hs is not null && info.SourceFile != hs)
        {
            Append("hs_err", Path.GetFileName(hs), Head(HsErrCompactor.Compact(ReadShared(hs)), SectionBytes));
        }
        if (os is (var sys, var osPath))
        {
            Append(sys, Path.GetFileName(osPath), Head(ReadShared(osPath), SectionBytes));
        }
        var log = Path.Combine(gameDir, "logs", "latest.log");
        if (info.SourceFile != log && File.Exists(log) && File.GetLastWriteTimeUtc(log) >= since)
        {
            // The log tail is capped at 40 KiB only when hs_err is the primary section.
            Append("latest.log", "logs/latest.log (tail)", info.SourceFile == hs
                       ? CrashRedactor.Cap(Tail(StripChat(ReadShared(log)), LogTailLines), 40 * 1024)
                       : Tail(StripChat(ReadShared(log)), LogTailLines));
        }
        artifacts.Add("versions");
        return info with { RawText = sb.ToString(), Artifacts = artifacts, ShaderPack = ShaderPack(gameDir) };

        void Append(string name, string title, string text)
        {
            // Blank sections are neither written nor listed in the artifacts.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            artifacts.Add(name);
            sb.Append("== ").Append(title).Append(" ==\n").Append(text.TrimEnd()).Append("\n\n");
        }
    }

    /// <summary>
    /// The shader pack set in the Iris or Oculus config, marked when shaders are turned off;
    /// null when none is set.
    /// </summary>
    public static string? ShaderPack(string gameDir)
    {
        // iris.properties is read first; a file without a shaderPack value falls through to the
        // next.
        foreach (var name in new[] { "iris.properties", "oculus.properties" })
        {
            var path = Path.Combine(gameDir, "config", name);
            if (!File.Exists(path))
            {
                continue;
            }
            string? pack = null;
            var enabled = true;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("shaderPack=", StringComparison.Ordinal))
                {
                    // If shaderPack appears more than once, the last one wins.
                    pack = line.Substring("shaderPack=".Length).Trim();
                }
                else if (line.StartsWith("enableShaders=", StringComparison.Ordinal))
                {
                    // Any value ending in "false", in any case, turns shaders off; anything else
                    // leaves them on.
                    enabled = !line.EndsWith("false", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (!string.IsNullOrEmpty(pack))
            {
                return enabled ? pack : pack + " (shaders off)";
            }
        }
        return null;
    }

    /// <summary>The newest macOS diagnostic report for java since the given time.</summary>
    private static (string Kind, string Path)? MacIps(DateTime sinceUtc)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "Library", "Logs", "DiagnosticReports");
        try
        {
            var found = Newest(dir, "java-*.ips", sinceUtc);
            return found == null ? null : ("macos-ips", found);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The newest Windows Error Reporting report for java since the given time.</summary>
    private static (string Kind, string Path)? WindowsWer(DateTime sinceUtc)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // Per-user and machine-wide roots, each with ReportArchive and ReportQueue: four folders.
        var dirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            }
            .SelectMany(root => new[]
            {
                Path.Combine(root, "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(root, "Microsoft", "Windows", "WER", "ReportQueue"),
            });
        try
        {
            // Only AppCrash_java* folders holding a Report.wer count, ranked by that file's write
            // time.
            var found = dirs
                .Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateDirectories(d, "AppCrash_java*", SearchOption.TopDirectoryOnly))
                .Select(d => Path.Combine(d, "Report.wer"))
                .Where(File.Exists)
                .Select(f => (Path: f, Time: File.GetLastWriteTimeUtc(f)))
                .Where(x => x.Time >= sinceUtc)
                .OrderByDescending(x => x.Time)
                .Select(x => x.Path)
                .FirstOrDefault();
            return found == null ? null : ("windows-wer", found);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Head(string text, int bytes)
    {
        // The size is checked and the cut made in UTF-8 bytes, at a whole character. For ASCII
        // text, 70,000 characters against 65,536 keeps 65,536 characters plus the marker.
        if (Encoding.UTF8.GetByteCount(text) > bytes)
        {
            return CrashRedactor.TakeBytes(text, bytes, fromEnd: false) + "\n[...]";
        }
        return text;
    }

    /// <summary>
    /// Matches a whole line holding "[CHAT]" or "]: &lt;name&gt; " (name 1-40 characters, no spaces
    /// or '&gt;'), together with its line break.
    /// </summary>
    [GeneratedRegex(@"^.*(\[CHAT\]|\]:\s*<[^>\s]{1,40}>\s).*(\r?\n|$)", RegexOptions.Multiline)]
    private static partial Regex ChatLineRx();

    /// <summary>Removes chat lines from a game log.</summary>
    public static string StripChat(string log) => ChatLineRx().Replace(log, "");

    private static string? Newest(string dir, string pattern, DateTime sinceUtc)
    {
        if (!Directory.Exists(dir))
        {
            return null;
        }
        // Top-level only; ties in write time fall to enumeration order.
        return Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly)
            .Select(f => (Path: f, Time: File.GetLastWriteTimeUtc(f)))
            .Where(x => x.Time >= sinceUtc)
            .OrderByDescending(x => x.Time)
            .Select(x => x.Path)
            .FirstOrDefault();
    }

    /// <summary>Reads up to 4 MiB of a file the game may still hold open.</summary>
    private static string ReadShared(string path)
    {
        // The shared flags let the read proceed while the game or the JVM still holds the file
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
        // Only the first 4 MiB are read. A multi-byte character cut at that boundary decodes as a
        // replacement character.
        var buffer = new byte[(int)Math.Min(stream.Length, 4L * 1024 * 1024)];
        // If the file shrank after Length was taken, fewer bytes come back instead of an
        // exception.
        var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>The last <paramref name="lines"/> lines of a text.</summary>
    public static string Tail(string text, int lines)
    {
        // A trailing newline yields an empty last element that counts as a line. 500 lines ending
        // in '\n' keep 399 lines plus that empty one.
        var all = text.Split('\n');
        if (all.Length > lines)
        {
            return string.Join('\n', all[^lines..]);
        }
        return text;
    }
}
