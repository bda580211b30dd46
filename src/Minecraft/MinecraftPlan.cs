using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>Everything needed to prepare and launch a Minecraft instance: the resolved version json, the library
/// classpath, asset index and Java runtime, plus the planned downloads to make a missing install complete.</summary>
public sealed record MinecraftPlan(
    VersionJson Vanilla,
    VersionJson Version,
    IReadOnlyDictionary<string, FabricLibraryHash> FabricHashes,
    string ClientJar,
    AssetIndexRef AssetIndex,
    byte[] AssetIndexJson,
    string AssetsDir,
    string JavaComponent,
    string JavaDir,
    JavaRuntimeManifest JavaManifest,
    IReadOnlyList<ResolvedLibrary> Libraries,
    IReadOnlyList<PlannedDownload> Downloads)
{
    /// <summary>Total bytes across all planned downloads — progress denominator and install size estimate.</summary>
    public long TotalBytes => Downloads.Sum(d => d.Bytes);

    /// <summary>Bytes the planned downloads still need on disk. Mutates nothing.</summary>
    public long MissingBytes(out int files)
    {
        // With no stages, both the byte total and the file count come back as zero.
        long bytes = 0;
        int count = 0;
        // Each stage resolves its items under its own BaseDir and checks the disk again, so every
        // call repeats that file I/O. The overall figures are just the sums of the stage figures.
        foreach (var d in Downloads) { bytes += d.MissingBytes(out int n); count += n; }
        files = count;
        return bytes;
    }

    /// <summary>The planned stage with this name, for callers that need its destination.</summary>
    public PlannedDownload Stage(string name) => Downloads.First(d => d.Stage == name);

    /// <summary>Per-stage breakdown of total and missing bytes, so the user can tell which stage still needs
    /// downloading instead of a single opaque figure.</summary>
    public IReadOnlyList<StageSize> MissingByStage() => Downloads.Select(d => new StageSize(
        d.Stage, d.Bytes, d.MissingBytes(out int n), n)).ToList();
}

/// <summary>A plan stage with how much of it is still missing on disk.</summary>
public sealed record StageSize(string Stage, long TotalBytes, long MissingBytes, int MissingFiles);
