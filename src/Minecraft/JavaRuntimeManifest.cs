namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Mojang's per-component Java runtime manifest: <c>{"files": {"&lt;relative path&gt;": entry}}</c>.
/// </summary>
public sealed record JavaRuntimeManifest(Dictionary<string, JavaRuntimeFile> Files);

/// <summary>
/// One runtime entry. Type is "file", "directory" or "link"; only files have downloads, only
/// links have a target (relative to the link's folder).
/// </summary>
public sealed record JavaRuntimeFile(
    string Type, JavaRuntimeDownloads? Downloads, bool Executable = false, string? Target = null);

/// <summary>The entry's download variants; only the uncompressed "raw" one is used.</summary>
public sealed record JavaRuntimeDownloads(JavaRuntimeDownload? Raw);

public sealed record JavaRuntimeDownload(string Sha1, long Size, string Url);
