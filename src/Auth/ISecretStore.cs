namespace VelriVio.Launcher.Core.Auth;

/// <summary>
/// The OS secret store (keychain, credential vault, keyring) the launcher hands in. Holds the
/// refresh tokens and session blobs; values are never logged.
/// </summary>
public interface ISecretStore
{
    /// <summary>The stored value, or null when there is none.</summary>
    string? Get(string key);

    void Set(string key, string value);

    void Delete(string key);
}
