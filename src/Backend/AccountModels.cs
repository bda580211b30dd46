namespace VelriVio.Launcher.Core.Backend;

/// <summary>The backend session: a short-lived access token and the refresh token that renews it.</summary>
public sealed record TokenPair(string AccessToken, string RefreshToken);

/// <summary>Body of <c>auth/refresh</c> and <c>auth/logout</c>.</summary>
public sealed record RefreshRequest(string RefreshToken);

/// <summary>Which second factor a <see cref="SecondFactor"/> code is.</summary>
public enum SecondFactorKind { Totp, Recovery, Email }

/// <summary>The signed-in account (<c>GET me</c>), with its Minecraft link or null.</summary>
public sealed record Me(string Username, string DisplayName, string? Email, MinecraftLink? Minecraft);

/// <summary>The Minecraft profile linked to the account, and how its ownership was checked.</summary>
public sealed record MinecraftLink(
    string Uuid,
    string Name,
    bool OwnershipVerified,
    string GameAccountId,
    string? Outcome = null,
    string? Verification = null);

/// <summary>Where a world's game server listens. <see cref="ToString"/> is the address the game joins.</summary>
public sealed record ServerEndpoint(string Host, int Port)
{
    public override string ToString() => $"{Host}:{Port}";
}
