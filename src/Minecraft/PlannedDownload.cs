namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>One launch download stage with the files to ensure and the folder they resolve under.</summary>
public sealed record PlannedDownload(
    string Stage, string BaseDir, IReadOnlyList<Download.DownloadItem> Items)
{
    /// <summary>Total size of the stage's known sizes — used for progress and free-space checks.</summary>
    public long Bytes => Items.Sum(i => i.Size ?? 0);

    /// <summary>Bytes and file count that are missing or mismatched on disk, without mutating anything. Paths that fail
    /// containment are excluded.</summary>
    public long MissingBytes(out int files)
    {
        long bytes = 0;
        int count = 0;
        foreach (var item in Items)
        {
            string path;
            // A path that would resolve outside BaseDir throws and is skipped, so one bad entry
            // neither aborts the estimate nor counts as missing.
            try { path = PathSafety.ResolveUnder(BaseDir, item.RelativePath); }
            catch (UnsafePathException) { continue; }
            // Any non-null result counts the file as missing, even when its byte figure is zero.
            if (Download.DownloadSession.MissingBytes(path, item.Size) is { } missing) { bytes += missing; count++; }
        }
        files = count;
        return bytes;
    }
}
