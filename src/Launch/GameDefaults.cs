using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// Game-directory defaults the launcher owns before Minecraft starts, unless the player's
/// existing file overrides them:
/// <list type="bullet">
///   <item><c>config/fml.toml</c> <c>earlyWindowProvider</c> = <c>"velrivio"</c> (when the
///   early window is on the classpath);</item>
///   <item><c>options.txt</c> <c>darkMojangStudiosBackground:true</c>.</item>
/// </list>
/// Line-based edits (key = value): an existing file is never rewritten wholesale, and
/// top-level keys are only looked up before the first table header (plain string matching,
/// no TOML parsing).
/// </summary>
public static class GameDefaults
{
    public const string ProviderKey = "earlyWindowProvider";
    public const string OptionsKey = "darkMojangStudiosBackground";

    /// <summary>The launcher's game-directory policies (see the class comment).</summary>
    /// <param name="earlyWindowOnClasspath">
    /// The signed early window jar is on the classpath: only then is <c>velrivio</c>
    /// pinned in <c>config/fml.toml</c>. Otherwise a pin of ours is reverted to
    /// <c>fmlearlywindow</c>.
    /// </param>
    /// <param name="earlyWindowSkipReason">
    /// Why the jar is off the classpath, for the log line. Null derives a message from the
    /// loader.
    /// </param>
    public static void Apply(string gameDir, string loader, bool earlyWindowOnClasspath = false,
        string? earlyWindowSkipReason = null)
    {
        try
        {
            var fml = Path.Combine(gameDir, "config", "fml.toml");
            // The pin is written only for NeoForge with the jar on the classpath. Otherwise the
            // revert touches only a value equal to ours, and logs only for NeoForge.
            if (loader == "neoforge" && earlyWindowOnClasspath) SetEarlyWindowProvider(fml, EarlyWindow.ProviderId);
            else RevertEarlyWindowProvider(fml, loader == "neoforge",
                earlyWindowSkipReason ?? (loader == "neoforge" ? "early window jar not on the classpath" : $"loader {loader}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn($"Game defaults: fml.toml not updated: {ex.GetType().Name} {ex.Message}");
        }
        // This is a separate try block, so a failure on fml.toml does not skip options.txt.
        try { EnsureOption(Path.Combine(gameDir, "options.txt")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn($"Game defaults: options.txt not updated: {ex.GetType().Name} {ex.Message}");
        }
    }

    internal static void SetEarlyWindowProvider(string path, string provider)
    {
        var line = $"{ProviderKey} = \"{provider}\"";
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The config directory may not exist yet, so it is created first.
            WriteAtomic(path, $"# Written by the VelriVio launcher; NeoForge adds its other settings on the first start\n{line}\n");
            LauncherLog.Info($"Game defaults: created config/fml.toml ({line})");
            return;
        }
        var text = File.ReadAllText(path);
        var lines = SplitLines(text);
        var at = FindTopLevelKey(lines, ProviderKey);
        if (at >= 0)
        {
            if (ValueOf(lines[at]) == provider)
            {
                LauncherLog.Info($"Game defaults: config/fml.toml not modified ({ProviderKey} already \"{provider}\")");
                return;
            }
            // The whole line is replaced and only its indentation is kept, so a trailing comment
            // on it is dropped.
            lines[at] = Indent(lines[at]) + line;
        }
        else
        {
            // No key: insert before the first table header (a TOML top-level key after a
            // header would land inside that table), at the end otherwise — the trailing empty
            // element keeps the original last newline as it is.
            var tableHeader = lines.FindIndex(IsTableHeader);
            if (tableHeader >= 0) lines.Insert(tableHeader, line);
            else if (lines.Count > 0 && lines[^1].Length == 0) lines.Insert(lines.Count - 1, line);
            else lines.Add(line);
        }
        // SplitLines turned every line ending into "\n". If the file had any CRLF, a mixed file
        // therefore comes back as all CRLF.
        WriteAtomic(path, string.Join(NewLine(text), lines));
        LauncherLog.Info($"Game defaults: config/fml.toml {line}");
        // This runs after the write and only warns; the pin is kept either way.
        if (FindTopLevelKey(lines, "earlyWindowControl") is var ec && ec >= 0 && ValueOf(lines[ec]) == "false")
            LauncherLog.Warn("Game defaults: earlyWindowControl = false in config/fml.toml; NeoForge shows no early window");
    }

    /// <summary>
    /// Drops the pin back to <c>fmlearlywindow</c> when it is ours; a value the player set to
    /// something else, and any absence of the key or the file, are left as they stand.
    /// </summary>
    internal static void RevertEarlyWindowProvider(string path, bool logKept = false,
        string reason = "early window jar not on the classpath")
    {
        if (!File.Exists(path))
        {
            // Never written: nothing to revert.
            if (logKept) LauncherLog.Info($"Game defaults: config/fml.toml not written ({reason}); NeoForge keeps its stock early window");
            return;
        }
        var text = File.ReadAllText(path);
        var lines = SplitLines(text);
        var at = FindTopLevelKey(lines, ProviderKey);
        // Only our exact provider value is reverted. Any other player value stays.
        if (at < 0 || ValueOf(lines[at]) != EarlyWindow.ProviderId)
        {
            if (logKept) LauncherLog.Info(at < 0
                ? $"Game defaults: existing config/fml.toml kept as is (no {ProviderKey} key; {reason})"
                : $"Game defaults: existing config/fml.toml kept as is ({ProviderKey} = \"{ValueOf(lines[at])}\"; {reason})");
            return;
        }
        lines[at] = Indent(lines[at]) + $"{ProviderKey} = \"{EarlyWindow.StockProviderId}\"";
        WriteAtomic(path, string.Join(NewLine(text), lines));
        LauncherLog.Info($"Game defaults: config/fml.toml {ProviderKey} reverted to \"{EarlyWindow.StockProviderId}\" ({reason})");
    }

    internal static void EnsureOption(string path)
    {
        var line = $"{OptionsKey}:true";
        if (!File.Exists(path))
        {
            // If gameDir does not exist, the resulting DirectoryNotFoundException is an
            // IOException, and Apply logs it.
            File.WriteAllText(path, line + "\n");
            LauncherLog.Info($"Game defaults: created options.txt ({OptionsKey}:true)");
            return;
        }
        var text = File.ReadAllText(path);
        if (text.Split('\n').Any(l => l.TrimStart().StartsWith($"{OptionsKey}:", StringComparison.Ordinal)))
            return;   // the explicit player choice — either way — stays
        // Example: "a:b" with no final newline becomes "a:b\ndarkMojangStudiosBackground:true\n".
        // An empty file gets no leading blank line.
        var separator = text.Length > 0 && !text.EndsWith('\n') ? "\n" : "";
        File.AppendAllText(path, separator + line + "\n");
        LauncherLog.Info($"Game defaults: added {OptionsKey}:true to options.txt");
    }

    /// <remarks>
    /// A trailing newline yields a trailing <c>""</c> element, so the lines join back to the
    /// text; <see cref="NewLine"/> restores CRLF line endings.
    /// </remarks>
    private static List<string> SplitLines(string text) => [.. text.Replace("\r\n", "\n").Split('\n')];

    private static string NewLine(string text) => text.Contains("\r\n") ? "\r\n" : "\n";

    /// <remarks>TOML table headers: single and double brackets, with leading blanks.</remarks>
    private static bool IsTableHeader(string line) => line.TrimStart().StartsWith('[');

    /// <remarks>
    /// Keys before the first table header, bare or double-quoted, at any indentation.
    /// </remarks>
    private static int FindTopLevelKey(List<string> lines, string key)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (IsTableHeader(lines[i])) return -1;
            var t = lines[i].TrimStart();
            // The key is a prefix match that must be followed by "=", so "earlyWindowProviderX =
            // 1" does not match. A quoted key skips the key plus its two quotes.
            var rest = t.StartsWith($"\"{key}\"", StringComparison.Ordinal) ? t[(key.Length + 2)..]
                : t.StartsWith(key, StringComparison.Ordinal) ? t[key.Length..] : null;
            if (rest is not null && rest.TrimStart().StartsWith('=')) return i;
        }
        return -1;
    }

    /// <remarks>
    /// A quoted value up to its matching quote (the rest when unclosed), or the bare text up
    /// to a comment.
    /// </remarks>
    private static string ValueOf(string line)
    {
        // A line without "=" yields the whole line. FindTopLevelKey only returns lines that
        // contain "=".
        var value = line[(line.IndexOf('=') + 1)..].Trim();
        // Examples: "\"velrivio\" # note" gives velrivio, "velrivio # note" gives velrivio, and an
        // unclosed "\"jal" gives jal.
        if (value.Length > 0 && value[0] is '"' or '\'')
        {
            var close = value.IndexOf(value[0], 1);
            return close > 0 ? value[1..close] : value[1..];
        }
        var hash = value.IndexOf('#');
        return (hash >= 0 ? value[..hash] : value).Trim();
    }

    /// <summary>
    /// Example: "  key = 1" gives "  ".
    /// </summary>
    private static string Indent(string line) => line[..^line.TrimStart().Length];

    /// <remarks>
    /// Rename over the existing path: a crash mid-write can at most leave the temp file behind,
    /// never a truncated file.
    /// </remarks>
    private static void WriteAtomic(string path, string content)
    {
        // The temp file sits next to the target, so Move is a rename within one directory. A
        // leftover temp file from a crash is simply overwritten.
        var tmp = path + ".uc-tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
