using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>Mojang's global version index; one entry per Minecraft release.</summary>
public sealed record VersionManifestEntry(string Id, string Type, string Url, string Sha1);

/// <summary>
/// Root record of the index; each element of Versions describes one version.
/// </summary>
public sealed record VersionManifest(List<VersionManifestEntry> Versions);
