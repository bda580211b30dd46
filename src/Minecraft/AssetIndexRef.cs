namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 资源索引本身的下载信息
/// </summary>
public sealed record AssetIndexRef(
    string Id,
    string Sha1,
    long Size,
    long TotalSize,
    string Url
);
