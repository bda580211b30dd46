using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Launch;

namespace VelriVio.Launcher.Core.Mods;

/// <summary>
/// The automatic client mods: each jar is fetched once into a cache shared by all instances
/// (keyed by its SHA-256) and copied from there into the instance's game directory.
/// </summary>
public sealed class ClientModInstaller(DownloadManager downloads)
{
    /// <summary>
    /// The manifest files that belong in the client's game directory: everything except
    /// server-only files, files made for another loader or Minecraft version than the profile's,
    /// and the early window jar (installed into the libraries by <see cref="EarlyWindow"/>).
    /// </summary>
    public static IReadOnlyList<ManifestFile> ClientFiles(List<ManifestFile> files, MinecraftRuntimeProfile profile) =>
        files.Where(f => !string.Equals(f.Side, "server", StringComparison.OrdinalIgnoreCase)
                && f.ModId != EarlyWindow.ModId
                && (f.Loader is null || f.Loader == profile.Loader)
                && (f.McVersion is null || f.McVersion == profile.MinecraftVersion))
            .ToList();

    /// <summary>
    /// A mod jar: the path decides (under mods/), and a stated kind must be "mod". Side and mod id
    /// play no part.
    /// </summary>
    public static bool IsClientMod(ManifestFile file) =>
        file.Path.StartsWith("mods/", StringComparison.Ordinal)
        && (file.Kind is null || file.Kind.Equals("mod", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Downloads the mods missing from (or corrupt in) <paramref name="cacheDir"/>, then copies
    /// every mod to its manifest path under <paramref name="gameDir"/>.
    /// </summary>
    public async Task InstallAllAsync(IReadOnlyList<ManifestFile> mods, string gameDir, string cacheDir,
        CancellationToken ct)
    {
        if (mods.Count == 0) return;
        // A cached jar that still verifies is kept; a missing or damaged one is fetched again.
        await downloads.DownloadAllAsync(mods.Select(CacheItem).DistinctBy(i => i.RelativePath).ToList(), cacheDir, ct: ct);

        foreach (var mod in mods)
        {
            var dest = PathSafety.ResolveUnder(gameDir, mod.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(PathSafety.ResolveUnder(cacheDir, CacheItem(mod).RelativePath), dest, overwrite: true);
        }
    }

    /// <summary>The cache name is the content hash plus the jar's extension, so equal jars share one file.</summary>
    private static DownloadItem CacheItem(ManifestFile f) =>
        new(f.Url, f.Sha256.ToLowerInvariant() + Path.GetExtension(f.Path), f.Size, f.Sha256);
}
