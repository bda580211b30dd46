namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 客户端可下载资源集合
/// </summary>
public sealed record ClientDownloads(
    Artifact? Client
);
