namespace VelriVio.Launcher.Core.Auth;

/// <summary>Authenticated Minecraft session used to build game launch arguments.</summary>
/// <param name="Username">Minecraft profile name.</param>
/// <param name="Uuid">Minecraft profile UUID without dashes, compatible with launcher arguments.</param>
/// <param name="AccessToken">Minecraft access token. Never persist this value.</param>
/// <param name="ExpiresAt">UTC expiry time derived from Microsoft token response metadata.</param>
public sealed record MinecraftSession(
    string Username,
    string Uuid,
    string AccessToken,
    DateTimeOffset ExpiresAt)
{
    /// <summary>Text form of the session with the access token hidden.</summary>
    public override string ToString() =>
        $"MinecraftSession {{ Username = {Username}, Uuid = {Uuid}, AccessToken = ***, ExpiresAt = {ExpiresAt:O} }}";
}
