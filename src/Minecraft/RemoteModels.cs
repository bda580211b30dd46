using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>Client / server / native-library artifact with its checksum and size.</summary>
public sealed record Artifact(string Path, string Sha1, long Size, string Url);

/// <summary>The "downloads" section of a library entry.</summary>
public sealed record LibraryDownloads(Artifact Artifact, Dictionary<string, Artifact>? Classifiers);

/// <summary>OS-conditional rule attached to a library or argument.</summary>
public sealed record OsRule(string? Name, string? Arch, string? Version);

/// <summary>
/// Action stays raw text, and Os and Features may be null, so matching code must check both.
/// </summary>
public sealed record Rule(string Action, OsRule? Os, Dictionary<string, bool>? Features);
