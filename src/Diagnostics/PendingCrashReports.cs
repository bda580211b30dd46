using System.Globalization;
using System.Text.Json;
using VelriVio.Launcher.Core.Backend;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// The offline outbox: crash reports that could not travel NOW wait on the player's disk
/// and move when the backend is next reachable. One JSON file per report, named so that
/// ordinal order IS oldest first.
/// </summary>
public sealed class PendingCrashReports
{
    /// <summary>
    /// maxFiles caps how many reports wait at once; the default is 5.
    /// </summary>
    public PendingCrashReports(string dir, int maxFiles = 5) { Directory = dir; this.maxFiles = maxFiles; }

    /// <summary>
    /// Only a host that is down, timing out or throttling is worth another try; any other
    /// refusal is final.
    /// </summary>
    public static bool IsRetryable(Exception e) => e switch
    {
        BackendException b => b.Status is 408 or 429 || b.Status >= 500,
        HttpRequestException or TaskCanceledException => true,
        LauncherException => false,
        _ => false,
    };

    /// <summary>Keeps a report for a later pass; false when the outbox is full or can't be written.</summary>
    public bool Save(CrashReportUpload upload)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // When the outbox is full, the newest report is refused and older ones keep their
            // place. Unreadable files count until a send pass drops them.
            if (System.IO.Directory.EnumerateFiles(Directory, "*.json").Count() >= maxFiles)
            {
                LauncherLog.Warn($"Crash report ({upload.Kind}) not kept: {maxFiles} reports already wait");
                return false;
            }
            // 17 fixed-width UTC digits make ordinal name order match save order; the GUID
            // separates reports saved in the same millisecond.
            var name = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json";
            File.WriteAllText(Path.Combine(Directory, name), JsonSerializer.Serialize(upload, Json.Options));
            LauncherLog.Info($"Crash report ({upload.Kind}) kept in pending-crash/");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only the type name is logged, not the message.
            LauncherLog.Warn("Crash report not kept: " + e.GetType().Name);
            return false;
        }
    }

    public string Directory { get; }
    readonly int maxFiles;

    /// <summary>
    /// Oldest first; a retryable failure STOPS the pass and is returned, so a down host
    /// costs one attempt. Returns null when the directory drained.
    /// </summary>
    public async Task<Exception?> SendAllAsync(Func<CrashReportUpload, Task<CrashReportCreated>> upload)
    {
        if (!System.IO.Directory.Exists(Directory)) return null;
        // ToList takes a snapshot, so deletions during the pass don't disturb enumeration; reports
        // saved meanwhile wait for the next pass.
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json").OrderBy(x => x, StringComparer.Ordinal).ToList())
        {
            CrashReportUpload? report;
            try
            {
                var text = await File.ReadAllTextAsync(file);
                report = JsonSerializer.Deserialize<CrashReportUpload>(text, Json.Options);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                LauncherLog.Warn("Pending crash report dropped: " + e.GetType().Name);
                TryDelete(file); // an unreadable file must not be re-failed forever
                continue;
            }

            // A file holding the JSON literal null deserializes to null.
            if (report is null)
            {
                TryDelete(file);
                continue;
            }

            // A successful upload deletes the file.
            try
            {
                // An exception that is neither retryable nor a LauncherException leaves this
                // method and keeps the file.
                var created = await upload(report);
                LauncherLog.Info($"Pending crash report sent: {created.Id} ({report.Kind})");
                // If the delete fails, the report is sent again on the next pass.
                TryDelete(file);
            }
            catch (Exception e) when (IsRetryable(e)) // retryable: keep the file and stop the pass
            {
                // The failing file and all later ones stay for the next pass.
                return e;
            }
            catch (LauncherException e) // definitive refusal: the report's own fate
            {
                LauncherLog.Warn($"Pending crash report dropped: refused for good ({(e is BackendException b ? b.Status.ToString(CultureInfo.InvariantCulture) : e.GetType().Name)})");
                TryDelete(file);
            }
        }

        return null;
    }

    private static void TryDelete(string f) { try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
}
