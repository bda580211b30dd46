namespace VelriVio.Launcher.Core.Minecraft;

// 注：SidedValue 是 Forge install profile JSON 中 { "client": "...", "server": "..." } 的反序列化记录
public sealed record SidedValue(string? Client, string? Server);
