using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Library;

/// <summary>
/// What the first-run wizard's download step is about to put on disk: the missing volume of the launcher-owned
/// stages (client jar → JRE → loader → libraries → assets) and of the pinned modpack. Stages that already exist
/// cost nothing, so a reinstall promises almost nothing and a genuine first run promises what is still missing.
/// </summary>
public sealed class FirstRunSizeEstimator
{
    private readonly MinecraftSizeEstimator _minecraft;

    public FirstRunSizeEstimator(MinecraftSizeEstimator minecraft) => _minecraft = minecraft;

    public async Task<FirstRunSize> EstimateAsync(FirstRunSizeRequest request, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.MinecraftVersion);

        // Faults propagate: a flaky read is not an answer.
        MinecraftSizeEstimator.Estimate minecraft = await _minecraft
            .EstimateAsync(request.MinecraftVersion, request.Loader, request.LoaderVersion, ct);

        long worldMissing;
        int worldFiles;
        // A pinned file list is measured file by file only when there is also a game directory to
        // check it against. The check runs off the calling thread because it touches the disk.
        if (request.WorldFiles is { } pinned && request.GameDirectory is { } gameDir)
        {
            (worldMissing, worldFiles) = await Task.Run(() => MissingOf(pinned, gameDir), ct);
        }
        else
        {
            // Without a file list or a game directory the supplied byte count is the fallback.
            worldMissing = Math.Max(0L, request.WorldBytes ?? 0L);
            worldFiles = 0;
        }

        // A null stage list counts as no stages, so every launcher stage then reports zero and
        // only the world can be non-zero.
        return Aggregate(minecraft.Stages ?? [], request.Loader, worldMissing, worldFiles);
    }

    /// <summary>
    /// Missing (not yet on disk) bytes and missing file count of what <paramref name="items"/> would
    /// download beneath <paramref name="baseDir"/>.
    /// </summary>
    public static (long Bytes, int Files) MissingOf(IEnumerable<DownloadItem> items, string baseDir)
    {
        var plan = new PlannedDownload("world", baseDir, items.ToList());
        long missing = plan.MissingBytes(out int missingFiles);
        return (missing, missingFiles);
    }

    /// <summary>
    /// Folds the measured stages down to the wizard's summary.
    ///
    /// <para>For a NeoForge profile with a missing client, the client stage's whole size is reported as the
    /// loader's redo on top of what is missing.</para>
    /// </summary>
    public static FirstRunSize Aggregate(
        IEnumerable<StageSize> stages, string? loader, long worldMissing, int worldFiles)
    {
        // The stages are materialized once because they are enumerated several times below.
        IReadOnlyCollection<StageSize> list = stages as IReadOnlyCollection<StageSize> ?? [.. stages];
        // Negative missing bytes are clamped to zero so one bad stage cannot lower the total. For
        // example, stages missing 500 and -20 sum to 500.
        long Missing(string stage) => list.Where(x => x.Stage == stage).Sum(x => Math.Max(0L, x.MissingBytes));

        // The loader name is trimmed and compared without regard to case, so " NeoForge " matches.
        // A null loader never matches.
        bool isNeoForge = string.Equals(loader?.Trim(), "neoforge", StringComparison.OrdinalIgnoreCase);
        long client = Missing("client");
        // This applies only when some of the client is missing. For example, a 30 MB client with
        // 10 MB missing gives Client 10 MB and ExtraDisk 30 MB.
        long extraDisk = isNeoForge && client > 0
            ? list.Where(x => x.Stage == "client").Sum(x => x.TotalBytes)
            : 0L;

        return new FirstRunSize(
            Client: client,
            Java: Missing("java"),
            Libraries: Missing("libraries"),
            Assets: Missing("assets"),
            World: Math.Max(0L, worldMissing),
            ExtraDisk: extraDisk,
            Files: list.Sum(x => Math.Max(0, x.MissingFiles)) + Math.Max(0, worldFiles),
            LoaderLibrariesKnown: !isNeoForge);
    }
}
