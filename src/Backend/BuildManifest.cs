/*
 * Records describing a game build manifest, its file entries and a signed envelope around it. The
 * envelope keeps the manifest as raw JSON next to its hash, canonicalization name and signature.
 * Parse turns that JSON into a BuildManifest with the shared Json.Options. RuntimeProfile also
 * stays unparsed JSON.
 */
using System.Text.Json;

namespace VelriVio.Launcher.Core.Backend;

public sealed record ManifestFile(
    string Path,
    long Size,
    string Sha256,
    string Url,
    string Side,
    string? ModId = null,
    string? Version = null,
    string? McVersion = null,
    string? Loader = null,
    string? Kind = null);

public sealed record BuildManifest(
    int SchemaVersion,
    string BuildId,
    string GameId,
    string Name,
    JsonElement RuntimeProfile,
    List<ManifestFile> Files);

public sealed record MinecraftRuntimeProfile(
    string GameId,
    int SchemaVersion,
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    int JavaMajor,
    string? LoaderInstallerSha256 = null);

public sealed record ManifestSignature(
    string KeyId,
    string Algorithm,
    string Value,
    string SignedMessagePrefix);

public sealed record SignedManifest(
    JsonElement Manifest,
    string ManifestSha256,
    string Canonicalization,
    ManifestSignature Signature,
    List<ManifestSignature>? Signatures = null)
{
    /// <summary>
    /// A JSON null manifest deserializes to null, which becomes a LauncherException rather than a
    /// null return.
    /// </summary>
    public BuildManifest Parse() => JsonSerializer.Deserialize<BuildManifest>(Manifest, Json.Options)
        ?? throw new LauncherException("Empty manifest");
}
