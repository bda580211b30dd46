/*
 * Turns each entry of a launch arguments list into an Argument. An entry is either a bare string,
 * which becomes a single value with no rules, or an object holding optional rules and a value that
 * is a string or a string array. Only reading is supported, and Write throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Minecraft;

// 注：ArgumentConverter 处理 Mojang arguments 列表中可能的裸字符串 (旧版格式) 与对象 (新版条件格式) 两种值
public sealed class ArgumentConverter : JsonConverter<Argument>
{
    public override Argument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.String)
        {
            return new Argument([root.GetString()!], null);
        }

        // Rules are deserialized with the same options, so converters registered there still
        // apply. A missing rules property leaves rules null, while a missing value property makes
        // GetProperty throw.
        var rules = root.TryGetProperty("rules", out var rEl)
            ? JsonSerializer.Deserialize<List<Rule>>(rEl, options)
            : null;
        var vEl = root.GetProperty("value");
        var values = vEl.ValueKind == JsonValueKind.String
            ? [vEl.GetString()!]
            : vEl.EnumerateArray().Select(x => x.GetString()!).ToList();
        return new Argument(values, rules);
    }

    public override void Write(Utf8JsonWriter writer, Argument value, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }
}
