/*
 * Estimates install cost by obtaining an install plan from the installer and summing its missing
 * bytes and files per stage. Plan tasks are cached under a lock, keyed by version, loader, loader
 * version and the shared root read at call time, so concurrent callers share one plan.
 */
namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Estimates what installing a given Minecraft version will cost on disk,
/// caching the install plan per version, loader and shared root directory.
/// </summary>
public sealed class MinecraftSizeEstimator
{
    private MinecraftInstaller installer;
    private Func<string> sharedRoot;
    private readonly Dictionary<string, Task<MinecraftPlan>> _plans = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public MinecraftSizeEstimator(MinecraftInstaller installer, Func<string> sharedRoot)
    {
        this.installer = installer;
        this.sharedRoot = sharedRoot;
    }

    public async Task<Estimate> EstimateAsync(string mcVersion, string? loader, string? loaderVersion, CancellationToken ct = default)
    {
        // Any other loader, or "fabric" with a blank version, is planned as vanilla.
        var spec = loader == "fabric" && !string.IsNullOrWhiteSpace(loaderVersion)
            ? new LoaderSpec(mcVersion, "fabric", loaderVersion, null)
            : new LoaderSpec(mcVersion, "vanilla", null, null);
        var root = sharedRoot();
        var key = $"{spec.MinecraftVersion}|{spec.Loader}|{spec.LoaderVersion}|{root}";
        Task<MinecraftPlan> plan;
        lock (_gate)
        {
            // Faulted or canceled plans are replaced rather than reused; planning ignores the
            // caller's token because other callers share it.
            if (!_plans.TryGetValue(key, out plan!) || plan.IsFaulted || plan.IsCanceled)
                _plans[key] = plan = installer.PlanAsync(spec, root, CancellationToken.None);
        }
        // The caller's token only abandons this wait, not the shared planning.
        var p = await plan.WaitAsync(ct);
        return await Task.Run(() =>
        {
            var missing = p.MissingByStage();
            return new Estimate(p.TotalBytes, missing.Sum(s => s.MissingBytes), missing.Sum(s => s.MissingFiles), missing);
        }, ct);
    }

    public sealed record Estimate(long TotalBytes, long MissingBytes, int MissingFiles, IReadOnlyList<StageSize>? Stages = null)
    {
        /// <summary>
        /// Returns 0 when Stages is null or no stage name matches.
        /// </summary>
        public long MissingOf(string stage) => Stages?.FirstOrDefault(s => s.Stage == stage)?.MissingBytes ?? 0;
        public long TotalOf(string stage) => Stages?.FirstOrDefault(s => s.Stage == stage)?.TotalBytes ?? 0;
    }
}
