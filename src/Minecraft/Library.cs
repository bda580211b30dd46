namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Minecraft 库依赖，含条件规则与原生库下载定义
/// </summary>
public sealed record Library(
    string Name,
    LibraryDownloads Downloads,
    List<Rule> Rules,
    Dictionary<string, string> Natives,
    ExtractRule Extract
);
