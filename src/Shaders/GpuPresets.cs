using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Shaders;

/// <summary>
/// GPU-name → shader-preset rules. The rule table lives in an embedded resource
/// so it can be retuned without a code change.
/// </summary>
public static class GpuPresets
{
    public sealed record Rule(string Id, Regex Match, string Preset);

    private static readonly Lazy<(IReadOnlyList<Rule> Rules, string Fallback)> Table =
        new(Load);

    private static (IReadOnlyList<Rule>, string) Load()
    {
        // The resource name must match exactly. Lazy caches a throw from here, so every later Pick
        // rethrows it.
        using var s = typeof(GpuPresets).Assembly
            .GetManifestResourceStream("UcShaders/gpu-presets.json")
            ?? throw new InvalidOperationException("gpu-presets.json is not embedded");
        using var doc = JsonDocument.Parse(s);
        var root = doc.RootElement;

        // Array order is precedence because the first match wins. A missing id, match or preset
        // property throws.
        var rules = root.GetProperty("rules").EnumerateArray()
            .Select(r => new Rule(
                r.GetProperty("id").GetString()!,
                new Regex(r.GetProperty("match").GetString()!, RegexOptions.CultureInvariant),
                r.GetProperty("preset").GetString()!))
            .ToList();

        // An absent or null fallback becomes LOW.
        var fallback = root.TryGetProperty("fallback", out var f) ? f.GetString() ?? "LOW" : "LOW";
        return (rules, fallback);
    }

    /// <summary>
    /// GPU name → preset. First match wins. A name that matches nothing takes
    /// the fallback tier.
    /// </summary>
    public static (string Preset, string? MatchedRuleId) Pick(string gpuName)
    {
        var (rules, fallback) = Table.Value;
        // A blank name skips the rules and gets the fallback.
        if (!string.IsNullOrWhiteSpace(gpuName))
            foreach (var r in rules)
                if (r.Match.IsMatch(gpuName))
                    return (r.Preset, r.Id);
        return (fallback, null);
    }
}
