/*
 * Holds a library's name, optional repository URL, SHA-1 and size, plus a helper returning the
 * lowercase hex SHA-1 of a byte array.
 */
namespace VelriVio.Launcher.Core.Minecraft;

public sealed record FabricLibraryHash(string Name, string? Url, string? Sha1, long? Size);

/// <summary>SHA1 helpers for the launcher's hash-locked downloads.</summary>
public static class Hashes
{
    public static string Sha1Hex(byte[] data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(data)).ToLowerInvariant();
}
