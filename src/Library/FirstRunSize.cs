using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Library;

/// <summary>
/// Reported sizes for one first-run install, before any of it is downloaded: `client` is the game
/// jar, `libraries` the libraries to install, `assets` the asset objects, `java` the runtime's bytes,
/// `world` the snapshot the install will restore (0 when there is none), and `extraDisk` everything
/// else the install puts on the volume. <see cref="LoaderLibrariesKnown"/> is false when some loader
/// library sizes are not carried by the estimate.
/// </summary>
public sealed record FirstRunSize(
    long Client, long Java, long Libraries, long Assets, long World, long ExtraDisk, int Files,
    bool LoaderLibrariesKnown)
{
    /// <summary>The parts that make up Minecraft itself.</summary>
    public long Minecraft => Client + Java + Libraries + Assets;
    /// <summary>All of it, the world snapshot included.</summary>
    public long DownloadBytes => Minecraft + World;
    /// <summary>The download plus the extra disk space the install needs.</summary>
    public long RequiredBytes => DownloadBytes + ExtraDisk;
}

/// <summary>
/// Where the estimate comes from: the Minecraft version, the loader and its version, the world files
/// the snapshot will restore and their reported bytes, and the game directory.
/// </summary>
public sealed record FirstRunSizeRequest(
    string MinecraftVersion,
    string? Loader = null,
    string? LoaderVersion = null,
    IReadOnlyList<DownloadItem>? WorldFiles = null,
    string? GameDirectory = null,
    long? WorldBytes = null);
