using System.Text;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// The launcher's OWN execution record, on the player's disk: one plain text file per day
/// that the player can open with any editor and attach to a bug report.
///
/// <para>Lines are written as given, without redaction. <see cref="Sink"/> lets a test
/// observe every line on its own flow.</para>
/// </summary>
public static class LauncherLog
{
    /// <summary>Days of logs kept.</summary>
    public const int KeepDays = 14;

    /// <summary>
    /// Per-file ceiling. Past it, lines are dropped — a runaway log is worse than none.
    /// </summary>
    public const long MaxFileBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Gate guards _dir, _pruned, _now and the append, so lines written from several threads don't
    /// interleave in the file.
    /// </summary>
    static readonly object Gate = new();
    static string? _dir;
    static bool _pruned;
    /// <summary>
    /// Local time: both the file's date and the line stamps follow the player's clock.
    /// </summary>
    static Func<DateTimeOffset> _now = () => DateTimeOffset.Now;

    /// <summary>
    /// Observer of every line written on the current async flow; set through
    /// <see cref="Capture"/>.
    /// </summary>
    static readonly AsyncLocal<Action<string>?> Sink = new();

    /// <summary>The <c>logs</c> folder under the launcher's application-data directory.</summary>
    public static string DefaultDirectory => Path.Combine(Settings.LauncherSettings.AppDataDir, "logs");

    /// <summary>Resolved fresh: <see cref="Settings.LauncherSettings.AppDataDir"/> reads the env per call.</summary>
    public static string Directory => _dir ?? DefaultDirectory;

    /// <summary>Tests only: route writes somewhere disposable and pin the clock.</summary>
    public static void Configure(string? directory, Func<DateTimeOffset>? now = null)
    {
        lock (Gate)
        {
            _dir = directory;
            // A reconfigured directory is pruned again on its next write.
            _pruned = false;
            _now = now ?? (() => DateTimeOffset.Now);
        }
    }

    /// <summary>
    /// The name is derived per call, so a run crossing midnight moves to a new file with its next
    /// line.
    /// </summary>
    public static string CurrentFile => Path.Combine(Directory, $"launcher-{_now():yyyyMMdd}.log");

    /// <summary>One line: timestamp, level, message.</summary>
    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>
    /// Tests: forward every line to <paramref name="sink"/> on <b>this</b> flow only, in
    /// addition to the file; disposing restores the previous sink.
    /// </summary>
    public static IDisposable Capture(Action<string> sink)
    {
        var previous = Sink.Value;
        Sink.Value = sink;
        // AsyncLocal: the sink reaches this flow and flows started from it after this call, never
        // the caller's parent.
        return new Restore(() => Sink.Value = previous);
    }

    static void Write(string level, string message, Exception? ex)
    {
        // The sink must never break logging.
        try { Sink.Value?.Invoke(level + " " + message); } catch { }

        try
        {
            lock (Gate)
            {
                var dir = Directory;
                System.IO.Directory.CreateDirectory(dir);

                // Prune once per run, not per line.
                if (!_pruned) { Prune(dir); _pruned = true; }

                var file = CurrentFile;
                // The size is checked before appending, so a file can exceed the cap by one entry;
                // the next day's file starts empty.
                if (File.Exists(file) && new FileInfo(file).Length > MaxFileBytes) return;

                var sb = new StringBuilder();
                sb.Append(_now().ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(' ')
                  .Append(level).Append(' ').Append(message);
                if (ex is not null) sb.AppendLine().Append(ex);
                sb.AppendLine();
                File.AppendAllText(file, sb.ToString());
            }
        }
        catch
        {
            // A full disk or a read-only profile must never take the launcher down over
            // its own diagnostics.
        }
    }

    /// <summary>Deletes logs older than <see cref="KeepDays"/>; dated names sort as text.</summary>
    static void Prune(string dir)
    {
        // Stamps older than today minus KeepDays are deleted. The stamp exactly 14 days back is
        // kept, so up to 15 files remain.
        var cutoff = _now().AddDays(-KeepDays).ToString("yyyyMMdd");
        foreach (var file in System.IO.Directory.EnumerateFiles(dir, "launcher-*.log"))
        {
            var stamp = Path.GetFileNameWithoutExtension(file)["launcher-".Length..];
            // Names whose stamp is not 8 characters are never deleted.
            if (stamp.Length == 8 && string.CompareOrdinal(stamp, cutoff) < 0)
            {
                // A locked file stays and is tried again at the next prune.
                try { File.Delete(file); } catch { }
            }
        }
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
