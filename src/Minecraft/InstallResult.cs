namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// A finished install: the merged version profile, the Java to launch with, and the folders the
/// launch arguments point at. <see cref="ClientJar"/> is the vanilla client jar.
/// </summary>
public sealed record InstallResult(
    VersionJson Version,
    string JavaPath,
    string ClientJar,
    IReadOnlyList<string> Classpath,
    string NativesDir,
    string AssetsDir,
    string LibrariesDir);
