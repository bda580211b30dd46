using System.Text.Json;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Analytics;

/// <summary>
/// The envelopes waiting for upload, oldest first. <see cref="AnalyticsClient"/> tracks from any
/// thread while its timer flushes, so every member takes the lock. The queue is kept on disk as a
/// JSON array of envelopes, so what was not sent survives a restart.
/// </summary>
public sealed class AnalyticsQueue
{
    private readonly object _gate = new();
    private readonly List<AnalyticsEnvelope> _items = [];

    /// <summary>
    /// Reads back what <see cref="Save"/> wrote to <paramref name="path"/>. A missing, unreadable
    /// or corrupt file gives an empty queue; it is overwritten by the next save.
    /// </summary>
    public AnalyticsQueue(string? path = null)
    {
        if (path is null || !File.Exists(path)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<List<AnalyticsEnvelope>>(File.ReadAllBytes(path), AnalyticsEnvelope.Json);
            if (saved is not null) _items.AddRange(saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherLog.Warn($"Usage statistics: saved queue not read ({ex.GetType().Name})");
        }
    }

    public void Enqueue(AnalyticsEnvelope e)
    {
        lock (_gate) _items.Add(e);
    }

    /// <summary>Removes every envelope that matches.</summary>
    public void RemoveWhere(Func<AnalyticsEnvelope, bool> match)
    {
        lock (_gate) _items.RemoveAll(e => match(e));
    }

    /// <summary>The oldest <paramref name="max"/> envelopes, left in the queue.</summary>
    public IReadOnlyList<AnalyticsEnvelope> Peek(int max)
    {
        lock (_gate) return _items.Take(max).ToList();
    }

    /// <summary>
    /// Takes a peeked batch off the queue, matched by <see cref="AnalyticsEnvelope.EventId"/>; an
    /// envelope that is already gone is skipped.
    /// </summary>
    public void Remove(IEnumerable<AnalyticsEnvelope> sent)
    {
        var ids = sent.Select(e => e.EventId).ToHashSet(StringComparer.Ordinal);
        lock (_gate) _items.RemoveAll(e => ids.Contains(e.EventId));
    }

    /// <summary>
    /// Writes the queue beside <paramref name="path"/> and moves it over the old file, so a write
    /// that dies part way never leaves a cut-off queue. I/O failures are logged, not thrown: the
    /// client saves from a finally block that must still release its lock.
    /// </summary>
    public void Save(string path)
    {
        // One save at a time, because two would share the temporary file.
        lock (_gate)
        {
            try
            {
                if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_items, AnalyticsEnvelope.Json));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Warn($"Usage statistics: queue not saved ({ex.GetType().Name})");
            }
        }
    }
}
