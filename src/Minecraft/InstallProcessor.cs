namespace VelriVio.Launcher.Core.Minecraft;

// 注：InstallProcessor 是 install profile 中 processors 数组的单个条目
public sealed record InstallProcessor(
    string Jar,
    List<string> Classpath,
    List<string> Args,
    List<string>? Sides,
    Dictionary<string, string>? Outputs);
