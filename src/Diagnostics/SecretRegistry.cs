/*
 * Keeps a process-wide ordinal set of secret strings, guarded by locking the set itself. Snapshot
 * hands out a copy. Each added value is trimmed, and text shaped like a JSON array or object also
 * has its string leaves added.
 */
using System.Text.Json;

namespace VelriVio.Launcher.Core.Diagnostics;

public static class SecretRegistry
{
    public const int MinLength = 12;

    static readonly HashSet<string> Values = new(StringComparer.Ordinal);

    public static void Add(params string[] values)
    {
        foreach (var v in values) AddOne(v, 0);
    }

    public static IReadOnlyList<string> Snapshot()
    {
        lock (Values) return Values.ToList();
    }

    public static void ClearForTests()
    {
        lock (Values) Values.Clear();
    }

    static void AddOne(string v, int depth)
    {
        if (string.IsNullOrWhiteSpace(v)) return;
        v = v.Trim();
        // Depth counts only JSON nested inside string values, since Walk passes it on unchanged,
        // and stops at 4. When parsing fails, the value is still treated as plain text.
        if (depth < 4 && v.Length > 1 && (v[0] is '[' or '{'))
            try { Walk(JsonDocument.Parse(v).RootElement, depth + 1); } catch (JsonException) { }
        // Drops values under 12 characters, anything with "://" and anything with whitespace.
        if (v.Length < MinLength || v.Contains("://") || v.Any(char.IsWhiteSpace)) return;
        lock (Values) Values.Add(v);
    }

    static void Walk(JsonElement e, int depth)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object: foreach (var p in e.EnumerateObject()) Walk(p.Value, depth); break;
            case JsonValueKind.Array: foreach (var c in e.EnumerateArray()) Walk(c, depth); break;
            case JsonValueKind.String: AddOne(e.GetString()!, depth); break;
        }
    }
}
