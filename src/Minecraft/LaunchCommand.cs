namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>A ready-to-run game process: the Java executable, its arguments (one entry each, unquoted)
/// and the directory it runs in.</summary>
public sealed record LaunchCommand(string JavaPath, IReadOnlyList<string> Arguments, string WorkingDirectory);
