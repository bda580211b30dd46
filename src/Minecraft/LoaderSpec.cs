namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// What to install: a Minecraft version plus its loader ("vanilla", "fabric" or "neoforge").
/// Vanilla has no loader version; the installer SHA-256 is an optional pin for NeoForge.
/// </summary>
public sealed record LoaderSpec(
    string MinecraftVersion, string Loader, string? LoaderVersion, string? LoaderInstallerSha256);
