namespace VelriVio.Launcher.Core.Auth;

/// <summary>
/// Service endpoints used by the Microsoft sign-in flow.
/// All URLs are overridable to aim the launcher at a custom auth stack.
/// </summary>
public sealed record MicrosoftAuthEndpoints
{
    /// <summary>Microsoft consumers-tenant device-code start endpoint.</summary>
    public string DeviceCode { get; init; } =
        "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";

    /// <summary>Microsoft consumers-tenant device-code polling/refresh endpoint.</summary>
    public string Token { get; init; } =
        "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";

    /// <summary>Xbox Live user token endpoint.</summary>
    public string XboxUser { get; init; } =
        "https://user.auth.xboxlive.com/user/authenticate";

    /// <summary>Xbox Live XSTS endpoint.</summary>
    public string Xsts { get; init; } =
        "https://xsts.auth.xboxlive.com/xsts/authorize";

    /// <summary>Minecraft services XBL login endpoint.</summary>
    public string MinecraftLogin { get; init; } =
        "https://api.minecraftservices.com/authentication/login_with_xbox";

    /// <summary>Minecraft services ownership endpoint.</summary>
    public string Entitlements { get; init; } =
        "https://api.minecraftservices.com/entitlements/mcstore";

    /// <summary>Minecraft profile endpoint with username, id, and skins.</summary>
    public string Profile { get; init; } =
        "https://api.minecraftservices.com/minecraft/profile";
}
