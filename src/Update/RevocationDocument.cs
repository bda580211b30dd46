using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Update;

/// <summary>
/// Revocation document: the revoked key ids, builds and SHA-256 values under a serial.
/// </summary>
public sealed record RevocationDocument(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("serial")] long Serial,
    [property: JsonPropertyName("issuedAt")] string IssuedAt,
    [property: JsonPropertyName("revokedKeyIds")] List<string> RevokedKeyIds,
    [property: JsonPropertyName("revokedBuilds")] List<long> RevokedBuilds,
    [property: JsonPropertyName("revokedSha256")] List<string> RevokedSha256);
