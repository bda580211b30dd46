using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// The signed early window: a NeoForge client mod jar that replaces the stock early window
/// with the branded one.
/// </summary>
/// <remarks>
/// Only NeoForge is supported, so vanilla and Fabric keep their own window.
///
/// Trust: the manifest carries the jar's sha256 and size; cached or freshly downloaded, the
/// jar on the classpath must hash to the manifest's value and must not be hidden by the
/// profile's <c>-DignoreList</c>. On any failure the launch falls back to the stock window
/// with a log line, never to a blocked launch.
/// </remarks>
public sealed partial class EarlyWindow(DownloadManager downloads)
{
    /// <summary>
    /// The name of our early window provider, written to <c>config/fml.toml</c> as
    /// <c>earlyWindowProvider</c>.
    /// </summary>
    public const string ProviderId = "velrivio";

    /// <summary>The stock NeoForge early window provider.</summary>
    public const string StockProviderId = "fmlearlywindow";

    /// <summary><c>mod_id</c> of the manifest entries that carry the early window.</summary>
    public const string ModId = "velrivio-earlywindow";

    public const string Kind = "earlywindow";

    private const string MavenGroupPath = "com/sybelia/velrivio";

    /// <summary>
    /// The character set has no slash or backslash, so a version cannot add path segments to
    /// ManifestPath. It accepts "1.0.0", "1.0.0-beta.2" and "1.2.3rc1", and rejects "1.0".
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+[0-9A-Za-z.+-]*$")]
    private static partial Regex VersionRx();

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Rx();

    /// <summary>
    /// "21.1.77" and "21.1.77-beta" match. "21.10.1" does not, because the second part must be
    /// exactly 1 followed by a dot.
    /// </summary>
    [GeneratedRegex(@"^21\.1\.[0-9]+([.-][0-9A-Za-z.+-]*)?$")]
    private static partial Regex NeoForge211Rx();

    /// <summary>NeoForge 21.1.x on Minecraft 1.21.1 only.</summary>
    public static bool Supports(MinecraftRuntimeProfile rp) =>
        rp.Loader == "neoforge" && rp.MinecraftVersion == "1.21.1"
        && rp.LoaderVersion is { } loaderVersion && NeoForge211Rx().IsMatch(loaderVersion);

    /// <remarks>
    /// Maven-style naming: the jar lives in the libraries cache under the same layout the
    /// loaders use for their own libraries.
    /// </remarks>
    public static string FileName(string version, string loader = "neoforge", string mc = "1.21.1") =>
        $"{ModId}-{loader}-{mc}-{version}.jar";

    /// <summary>
    /// Example: version "1.0.0" gives
    /// "libraries/com/sybelia/velrivio/velrivio-earlywindow-neoforge-1.21.1/1.0.0/velrivio-earlywindow-neoforge-1.21.1-1.0.0.jar".
    /// </summary>
    public static string ManifestPath(string version, string loader = "neoforge", string mc = "1.21.1") =>
        $"libraries/{MavenGroupPath}/{ModId}-{loader}-{mc}/{version}/"
        + $"{FileName(version, loader, mc)}";

    /// <summary>
    /// A well-formed early window entry: client side, loader, Minecraft version and version
    /// set, a valid version and sha256, a positive size, and exactly the canonical path.
    /// </summary>
    public static bool IsEntry(ManifestFile f)
    {
        if (f.ModId != ModId || f.Side != "client") return false;
        var loader = f.Loader;
        var mc = f.McVersion;
        var version = f.Version;
        // The path must equal the canonical path built from the entry's own loader, Minecraft
        // version and version. So those fields cannot disagree with the path, and the "libraries/"
        // prefix that TargetPath and Item strip is always present.
        return loader is not null && mc is not null && version is not null
            && VersionRx().IsMatch(version) && f.Sha256 is not null && Sha256Rx().IsMatch(f.Sha256)
            && f.Size > 0
            && string.Equals(f.Path, ManifestPath(version, loader, mc), StringComparison.Ordinal);
    }

    /// <summary>
    /// This overload discards the reason, but the log lines are still written.
    /// </summary>
    public static ManifestFile? Select(IEnumerable<ManifestFile> files, MinecraftRuntimeProfile rp) =>
        Select(files, rp, out _);

    /// <param name="skipReason">
    /// Why <c>null</c> is returned: another loader, missing entry, unsupported version, or a
    /// malformed entry or a duplicate entry for the same target. Null on success.
    /// </param>
    /// <remarks>
    /// Malformed entries and duplicates get a <see cref="LauncherLog"/> warning of their own:
    /// they are red flags against a signed manifest, not a routine build variant.
    /// </remarks>
    public static ManifestFile? Select(IEnumerable<ManifestFile> files, MinecraftRuntimeProfile rp, out string? skipReason)
    {
        // The loader check comes first, so vanilla and Fabric return without any log line. The
        // order of the checks decides which reason is reported.
        if (rp.Loader != "neoforge") { skipReason = $"loader {rp.Loader}"; return null; }
        var ours = files.Where(f => f.ModId == ModId).ToList();
        if (ours.Count == 0)
        {
            skipReason = "no manifest entry";
            LauncherLog.Info("Early window: no manifest entry; stock window");
            return null;
        }
        // Support is checked only after an entry exists. So a manifest without the early window
        // reports "no manifest entry" even on an unsupported version.
        if (!Supports(rp))
        {
            skipReason = "NeoForge/Minecraft version not supported";
            LauncherLog.Info($"Early window: not supported on NeoForge {rp.LoaderVersion} / Minecraft {rp.MinecraftVersion}; stock window");
            return null;
        }
        var candidates = ours
            .Where(f => IsEntry(f) && f.Loader == rp.Loader && f.McVersion == rp.MinecraftVersion)
            .ToList();
        // Exactly one candidate is required. Two well-formed entries for the same target are
        // rejected rather than choosing either of them.
        if (candidates.Count == 1) { skipReason = null; return candidates[0]; }
        skipReason = candidates.Count == 0
            ? "manifest entry malformed or for another target"
            : "manifest lists the early window twice";
        LauncherLog.Warn(candidates.Count == 0
            ? "Early window: manifest entry is malformed or for another target; stock window"
            : "Early window: manifest lists the early window twice; stock window");
        return null;
    }

    /// <summary>Where the jar lives in the libraries cache (the manifest path with its leading <c>libraries/</c> dropped).</summary>
    public static string TargetPath(string librariesDir, ManifestFile entry) =>
        PathSafety.ResolveUnder(librariesDir, entry.Path["libraries/".Length..]);

    /// <summary>
    /// The hash is lower-cased because Sha256Rx accepts either case.
    /// </summary>
    private static DownloadItem Item(ManifestFile e) =>
        new(e.Url!, e.Path["libraries/".Length..], e.Size, e.Sha256!.ToLowerInvariant(), null);

    /// <summary>
    /// Selects, downloads and verifies the jar. Never throws for "the early window is not
    /// available — stock window" reasons (those get a log line); <see cref="OperationCanceledException"/>
    /// propagates, since a cancelled install must not continue into the launch.
    /// </summary>
    public async Task<EarlyWindowJar?> InstallAsync(
        IEnumerable<ManifestFile> files, MinecraftRuntimeProfile rp, string librariesDir, CancellationToken ct)
        => (await InstallWithReasonAsync(files, rp, librariesDir, ct)).Jar;

    /// <summary>
    /// Like <see cref="InstallAsync"/>, with the reason the jar could not be installed:
    /// exactly the selection failures <c>Select</c> reports, plus "download failed".
    /// Null on success.
    /// </summary>
    public async Task<(EarlyWindowJar? Jar, string? Reason)> InstallWithReasonAsync(
        IEnumerable<ManifestFile> files, MinecraftRuntimeProfile rp, string librariesDir, CancellationToken ct)
    {
        var entry = Select(files, rp, out var skip);
        if (entry is null) return (null, skip);
        try
        {
            // The target is resolved before the download, so an exception from path resolution
            // also takes the stock-window fallback below.
            var target = TargetPath(librariesDir, entry);
            await downloads.DownloadOneAsync(Item(entry), librariesDir, null, ct);
            return (new EarlyWindowJar(target, entry), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LauncherLog.Warn($"Early window: jar not installed ({ex.GetType().Name}: {ex.Message}); stock window");
            return (null, "download failed");
        }
    }

    /// <summary>
    /// The re-verification at every launch, so a corrupted jar does not come up again.
    /// </summary>
    /// <remarks>
    /// The profile's <c>-DignoreList</c> is checked as well: a jar it hides would never be
    /// loaded by NeoForge.
    /// </remarks>
    public static async Task<string?> VerifyForLaunchAsync(EarlyWindowJar? jar, VersionJson version, CancellationToken ct)
        => (await VerifyWithReasonAsync(jar, version, ct)).Path;

    /// <summary>
    /// Like <see cref="VerifyForLaunchAsync"/>, with the reason the verified jar is absent
    /// (hash mismatch, unreadable file, ignoreList hit); null when the path is returned.
    /// </summary>
    public static async Task<(string? Path, string? Reason)> VerifyWithReasonAsync(EarlyWindowJar? jar, VersionJson version, CancellationToken ct)
    {
        // A missing jar is not a verification failure, so no reason is given here.
        if (jar is null) return (null, null);
        // Only I/O and access errors fall back to the stock window. Cancellation and any other
        // exception propagate to the caller.
        try
        {
            // The file is hashed again against the manifest's value, so a jar that changed in the
            // cache after install is caught here.
            if (!await DownloadManager.VerifyAsync(jar.Path, Item(jar.Entry), ct))
            {
                LauncherLog.Warn("Early window: jar does not match the signed hash; stock window");
                return (null, "jar hash mismatch");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn($"Early window: jar not readable ({ex.GetType().Name}); stock window");
            return (null, "jar not readable");
        }
        // Only the file name is tested, because ignoreList entries are matched as prefixes of it.
        if (IgnoredByProfile(version, Path.GetFileName(jar.Path)))
        {
            LauncherLog.Warn($"Early window: jar name matches the profile's -DignoreList; stock window");
            return (null, "jar hidden by -DignoreList");
        }
        return (jar.Path, null);
    }

    /// <summary>
    /// Whether the version profile hides the file from NeoForge's module discovery via
    /// <c>-DignoreList</c> entries (comma separated prefixes; <c>${version_name}</c> is
    /// replaced with the profile's <c>id</c>).
    /// </summary>
    public static bool IgnoredByProfile(VersionJson version, string fileName) =>
        (version.Arguments?.Jvm ?? [])
            .SelectMany(a => a.Values.Where(v => v.StartsWith("-DignoreList=", StringComparison.Ordinal)))
            .Any(list => list["-DignoreList=".Length..].Replace("${version_name}", version.Id, StringComparison.Ordinal)
                 .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Any(e => fileName.StartsWith(e, StringComparison.Ordinal)));

    /// <summary>The classpath with the verified early window jar appended (if not already there).</summary>
    public static IReadOnlyList<string> Classpath(IReadOnlyList<string> classpath, string? verifiedJar) =>
        verifiedJar is not null && !classpath.Contains(verifiedJar) ? [.. classpath, verifiedJar] : classpath;
}

/// <summary>
/// Path is the resolved file in the libraries cache. Entry is the manifest entry that the file is
/// verified against.
/// </summary>
public sealed record EarlyWindowJar(string Path, ManifestFile Entry);
