namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 清单指定的运行时组件与主版本号
/// </summary>
public sealed record JavaVersionRef(
    string Component,
    int MajorVersion
);
