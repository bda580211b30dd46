using System.Buffers;
using System.Security.Cryptography;
using VelriVio.Launcher.Core.Backend;

namespace VelriVio.Launcher.Core.Integrity;

/// <summary>A single candidate failed the barrier check.</summary>
public sealed record TamperFinding(string Path, TamperKind Kind);

/// <summary>What is wrong with a file: absent, changed, or not in the build at all.</summary>
public enum TamperKind { Missing, Modified, Unknown }

/// <summary>Raised by EnsureCleanAsync when anything is off.</summary>
public sealed class TamperException : LauncherException
{
    public TamperException(IReadOnlyList<TamperFinding> findings) : base(Describe(findings))
    {
        Findings = findings;
    }

    public IReadOnlyList<TamperFinding> Findings { get; }

    private static string Describe(IReadOnlyList<TamperFinding> f)
    {
        var unknown = f.Where(x => x.Kind == TamperKind.Unknown).Select(x => x.Path).ToList();
        // Everything that is not Unknown, both Missing and Modified, is reported here as "missing
        // or modified".
        var modified = f.Where(x => x.Kind != TamperKind.Unknown).Select(x => x.Path).ToList();
        var parts = new List<string>();
        // Only the first three paths are listed, then "…", so the message stays short for large
        // findings.
        if (modified.Count > 0)
            parts.Add($"{modified.Count} game file(s) are missing or modified " +
                      $"({string.Join(", ", modified.Take(3))}{(modified.Count > 3 ? ", …" : "")})");
        if (unknown.Count > 0)
            parts.Add($"{unknown.Count} unknown mod file(s) are present " +
                      $"({string.Join(", ", unknown.Take(3))}{(unknown.Count > 3 ? ", …" : "")})");
        return "The game will not start: " + string.Join("; ", parts) + ".";
    }
}

/// <summary>
/// The verification barrier: checks the game files against the manifest and
/// looks for unknown code files.
/// </summary>
public static class InstanceVerifier
{
    public static readonly string[] CodeDirectories = { "mods", "coremods" };
    private static readonly string[] CodeExtensions = { ".jar", ".zip", ".litemod" };

    /// <summary>
    /// Scan without changing anything — for display. Checks existence, size and
    /// SHA-256 of the manifest files, plus any unknown code file in the code
    /// directories.
    /// </summary>
    public static async Task<IReadOnlyList<TamperFinding>> ScanAsync(
        IEnumerable<ManifestFile> clientFiles, string gameDir, CancellationToken ct = default)
    {
        var findings = new List<TamperFinding>();
        var known = new HashSet<string>(StringComparer.Ordinal);

        foreach (var f in clientFiles)
        {
            var full = PathSafety.ResolveUnder(gameDir, f.Path);
            // Manifest paths are stored with forward slashes and no leading slash, so they match
            // the scanned paths below. The comparison is case-sensitive, so a case-only difference
            // counts as unknown.
            known.Add(Normalize(f.Path));

            var info = new FileInfo(full);
            if (!info.Exists)
            {
                findings.Add(new TamperFinding(f.Path, TamperKind.Missing));
                continue;
            }
            // A size mismatch already proves a change, so the file is never opened or hashed.
            if (info.Length != f.Size)
            {
                findings.Add(new TamperFinding(f.Path, TamperKind.Modified));
                continue;
            }
            await using var fs = new FileStream(full, new FileStreamOptions
            {
                Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read,
                Options = FileOptions.Asynchronous, BufferSize = 80 * 1024,
            });
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
            // Case is ignored so manifest hashes in upper or lower case both match.
            if (!hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                findings.Add(new TamperFinding(f.Path, TamperKind.Modified));
        }

        // Unknown code files are tampering.
        foreach (var dir in CodeDirectories)
        {
            var abs = Path.Combine(gameDir, dir);
            if (!Directory.Exists(abs)) continue;
            foreach (var file in Directory.EnumerateFiles(abs, "*", SearchOption.AllDirectories))
            {
                // Only these extensions count as code. Other files in the code directories are
                // never reported.
                if (!CodeExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                // For example, "mods\x.jar" becomes "mods/x.jar", the same form used for the
                // manifest entries.
                var rel = Normalize(Path.GetRelativePath(gameDir, file));
                if (!known.Contains(rel))
                    findings.Add(new TamperFinding(rel, TamperKind.Unknown));
            }
        }
        return findings;
    }

    /// <summary>
    /// The barrier itself. Throws <see cref="TamperException"/> — callers must
    /// not fall back to defaults or partial launch.
    /// </summary>
    public static async Task EnsureCleanAsync(
        IEnumerable<ManifestFile> clientFiles, string gameDir, CancellationToken ct = default)
    {
        var findings = await ScanAsync(clientFiles, gameDir, ct);
        if (findings.Count > 0) throw new TamperException(findings);
    }

    /// <summary>
    /// Quarantine unknown code files out of the scanned directories — never
    /// delete. Returns the quarantine directory used.
    /// </summary>
    public static string QuarantineUnknown(IEnumerable<TamperFinding> findings, string gameDir)
    {
        // The folder name has one-second resolution, so two runs in the same second share one
        // folder.
        var quarantine = Path.Combine(gameDir, "quarantine", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        foreach (var f in findings.Where(x => x.Kind == TamperKind.Unknown))
        {
            var src = PathSafety.ResolveUnder(gameDir, f.Path);
            // A file removed since the scan is skipped instead of failing the move.
            if (!File.Exists(src)) continue;
            // The file keeps its relative layout inside the quarantine folder, for example
            // quarantine/<stamp>/mods/x.jar.
            var dst = Path.Combine(quarantine, f.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Move(src, dst);
        }
        return quarantine;
    }

    /// <summary>
    /// For example, "\mods\a.jar" becomes "mods/a.jar".
    /// </summary>
    private static string Normalize(string p) => p.Replace('\\', '/').TrimStart('/');
}
