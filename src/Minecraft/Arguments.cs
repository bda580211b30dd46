namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 新式参数容器
/// </summary>
public sealed record Arguments(
    List<Argument> Game,
    List<Argument> Jvm
);
