using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 运行参数：固定值列表，或带条件规则且规则命中时生效的值列表
/// </summary>
[JsonConverter(typeof(ArgumentConverter))]
public sealed record Argument(
    List<string> Values,
    List<Rule> Rules
);
