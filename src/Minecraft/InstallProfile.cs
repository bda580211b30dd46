namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// NeoForge's install_profile.json (spec 1). <see cref="Json"/> names the embedded version
/// profile entry, <see cref="Minecraft"/> the game version the installer targets, and
/// <see cref="Data"/> the per-side variables that processor arguments refer to as {KEY}.
/// </summary>
public sealed record InstallProfile(
    int Spec,
    string? Json,
    string Minecraft,
    List<Library>? Libraries,
    List<InstallProcessor>? Processors,
    Dictionary<string, SidedValue>? Data);
