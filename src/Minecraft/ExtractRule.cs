namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 原生库在解压时应被跳过的内容规则
/// </summary>
public sealed record ExtractRule(
    List<string> Exclude
);
