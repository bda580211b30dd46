using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Shaders;

/// <summary>
/// Writes the option file for each Lumora pack in the shaderpacks folder that
/// has none yet.
///
/// The choices, in order: an option file already there, then the file Iris
/// last ran its current pack with, then one of the previous profile's option
/// files, then the pack's own profile for this machine's card.
/// </summary>
public static class ShaderPresetSeeder
{
    /// <remarks>
    /// Whether any Lumora pack in the folder still lacks an option file.
    /// </remarks>
    public static bool Needed(string gameDir)
    {
        // A pack counts as done once "<pack>.zip.txt" sits beside it, whatever that file holds;
        // Seed uses the same test.
        var dir = Path.Combine(gameDir, "shaderpacks");
        return Directory.Exists(dir)
            && Directory.EnumerateFiles(dir, "Lumora*.zip")
                .Any(z => !File.Exists(z + ".txt"));
    }

    /// <param name="gpuName">The machine's graphics card; null when none is reported.</param>
    public static IReadOnlyList<Seeded> Seed(
        string gameDir, string? gpuName, string? previousGameDir = null)
    {
        var dir = Path.Combine(gameDir, "shaderpacks");
        if (!Directory.Exists(dir)) return [];
        var seeded = new List<Seeded>();
        // The card does not change between packs, so the preset and the rule that chose it are
        // picked once and shared by every pack written below.
        var (preset, ruleId) = GpuPresets.Pick(gpuName);
        foreach (var zip in Directory.EnumerateFiles(dir, "Lumora*.zip"))
        {
            var txt = zip + ".txt";
            // An option file already there is never overwritten.
            if (File.Exists(txt)) continue;
            // An option file from another version of the pack overrules this
            // machine's profile, so a setting that works is not replaced. It is
            // looked for in this game folder first, then in the previous one.
            var inherited = PreviousOptionFile(gameDir, dir, txt)
                ?? (previousGameDir is not null
                    && Directory.Exists(Path.Combine(previousGameDir, "shaderpacks"))
                    ? PreviousOptionFile(previousGameDir,
                        Path.Combine(previousGameDir, "shaderpacks"), txt)
                    : null);
            if (inherited is not null)
            {
                File.Copy(inherited, txt);
                // Only the source's file name is recorded, so a copy from the previous game folder
                // reads the same as one from this folder.
                seeded.Add(new Seeded(Path.GetFileName(zip), "copied", null,
                    Path.GetFileName(inherited)));
                continue;
            }
            string props;
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.GetEntry("shaders/shaders.properties");
                // A pack with no shaders.properties gets no option file, so Needed stays true for
                // it.
                if (entry is null) continue;
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                props = reader.ReadToEnd();
            }
            // The same holds for a pack with no line for this preset.
            if (ProfileValues(props, preset) is not { } values) continue;
            var sb = new StringBuilder();
            foreach (var (key, value) in values)
                sb.Append(key).Append('=').Append(value).Append('\n');
            File.WriteAllText(txt, sb.ToString());
            seeded.Add(new Seeded(Path.GetFileName(zip), preset, ruleId));
        }
        return seeded;
    }

    /// <summary>The option file of another Lumora pack in this folder to carry over, if there is one.</summary>
    private static string? PreviousOptionFile(string gameDir, string dir, string newTxt)
    {
        // Only option files of other Lumora packs are candidates, matched by the ".zip.txt" names
        // this class writes.
        var files = Directory.EnumerateFiles(dir, "Lumora*.zip.txt")
            .Where(f => !string.Equals(f, newTxt, StringComparison.Ordinal))
            .ToList();
        if (files.Count == 0) return null;
        // Iris remembers the pack it was running last, by the pack's name.
        var iris = Path.Combine(gameDir, "config", "iris.properties");
        if (File.Exists(iris))
            foreach (var line in File.ReadLines(iris))
            {
                if (!line.StartsWith("shaderPack=", StringComparison.Ordinal)) continue;
                // For example "shaderPack=Lumora 2.1.zip" asks for "Lumora 2.1.zip.txt" in this
                // folder; a line naming a pack with no option file here is passed over and the
                // next one is read.
                var asked = Path.Combine(dir, line["shaderPack=".Length..].Trim() + ".txt");
                if (files.Contains(asked, StringComparer.Ordinal)) return asked;
            }
        // Otherwise the file with the highest version in its name is taken; one
        // with no version in its name sorts last.
        return files.OrderByDescending(PackVersion).First();
    }

    /// <summary>
    /// "Lumora_1.4.2.zip.txt" gives 1.4.2; "Lumora.zip.txt" and "Lumora7.zip.txt" have no dotted
    /// version and give 0.0, so they sort last.
    /// </summary>
    private static Version PackVersion(string path) =>
        Regex.Match(Path.GetFileName(path), @"(\d+(?:\.\d+){1,3})\.zip\.txt$") is { Success: true } m
            && Version.TryParse(m.Groups[1].Value, out var v) ? v : new Version(0, 0);

    /// <summary>
    /// The options a profile line in shaders.properties sets, in the order given:
    /// "key=value" as it stands, "!key" as false and a bare key as true; other
    /// profiles it names are skipped. Null when there is no line for that profile.
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)>? ProfileValues(
        string properties, string profile)
    {
        // A line ending in a backslash continues on the next one, as in Java
        // properties files, so the parts are joined before the profile is looked for.
        var lines = new List<string>();
        var line = new StringBuilder();
        // Carriage returns are dropped so a CRLF file splits into the same lines as an LF one.
        foreach (var raw in properties.Replace("\r", "").Split('\n'))
        {
            var part = raw.TrimEnd();
            // The backslash is dropped and a space put in its place, so the last token of one part
            // and the first of the next stay separate.
            if (part.EndsWith('\\'))
                line.Append(part[..^1]).Append(' ');
            else
            {
                line.Append(part);
                lines.Add(line.ToString());
                line.Clear();
            }
        }
        // A backslash on the last line leaves a part pending; it is kept as a line of its own.
        if (line.Length > 0) lines.Add(line.ToString());

        var key = "profile." + profile;
        foreach (var raw in lines)
        {
            var text = raw.TrimStart();
            if (!text.StartsWith(key, StringComparison.Ordinal)) continue;
            var rest = text[key.Length..].TrimStart();
            // Needing '=' after the name keeps "profile.lowest=..." from being taken for the
            // profile "low".
            if (!rest.StartsWith('=')) continue;
            var values = new List<(string, string)>();
            foreach (var token in rest[1..].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                // A reference to another profile is dropped, not expanded.
                if (token.StartsWith("profile.", StringComparison.Ordinal)) continue;
                var eq = token.IndexOf('=');
                // Split at the first '=', so "a=b=c" gives key "a" and value "b=c".
                if (eq > 0) values.Add((token[..eq], token[(eq + 1)..]));
                else if (token.StartsWith('!')) values.Add((token[1..], "false"));
                else values.Add((token, "true"));
            }
            // The first matching line wins. A line that names only other profiles gives an empty
            // list, not null, and Seed then writes an empty option file.
            return values;
        }
        return null;
    }

    public sealed record Seeded(
        string Pack,
        string Preset,
        // The card rule that picked the preset, null when the file was copied.
        string? RuleId,
        // The older copy the choice was inherited from, null when a profile
        // was applied.
        string? CopiedFrom = null);
}
