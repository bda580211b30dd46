namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>A loader installer (NeoForge) is malformed or one of its processor steps failed.</summary>
public sealed class LoaderInstallException(string message) : LauncherException(message);
