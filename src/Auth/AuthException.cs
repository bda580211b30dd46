namespace VelriVio.Launcher.Core.Auth;

/// <summary>Base exception for Microsoft device-code authentication failures.</summary>
public class AuthException : LauncherException
{
    public AuthException(string message) : base(message)
    {
    }
}

/// <summary>The device-code login attempt expired before the user finished sign-in.</summary>
public sealed class DeviceCodeExpiredException : AuthException
{
    /// <summary>
    /// The fixed message asks the user to restart, since an expired code cannot finish sign-in.
    /// </summary>
    public DeviceCodeExpiredException() : base("The sign-in code expired. Start again.")
    {
    }
}

/// <summary>Minecraft services refused the XBL token exchange.</summary>
public sealed class MinecraftSignInRefusedException : LauncherException
{
    /// <summary>
    /// Derives from LauncherException, not AuthException, so a handler that catches only
    /// AuthException does not receive this refusal.
    /// </summary>
    public MinecraftSignInRefusedException()
        : base("Minecraft services refused the sign-in (login_with_xbox returned 403).")
    {
    }
}

/// <summary>The signed-in Microsoft account does not own Minecraft Java Edition.</summary>
public sealed class MinecraftNotOwnedException : LauncherException
{
    /// <summary>
    /// Also outside the AuthException hierarchy, so it needs its own catch.
    /// </summary>
    public MinecraftNotOwnedException()
        : base("This Microsoft account does not own Minecraft: Java Edition.")
    {
    }
}

/// <summary>The account owns Minecraft but has not created/received a Java profile name yet.</summary>
public sealed class MinecraftNoProfileException : LauncherException
{
    /// <summary>
    /// Also outside the AuthException hierarchy; ownership alone is not enough for a session.
    /// </summary>
    public MinecraftNoProfileException()
        : base("This Microsoft account owns Minecraft: Java Edition but has no Java profile name yet.")
    {
    }
}

/// <summary>Microsoft authentication services are temporarily unavailable.</summary>
public sealed class MicrosoftUnavailableException : AuthException
{
    public MicrosoftUnavailableException(int status)
        : base($"Microsoft sign-in services are unavailable right now (HTTP {status}).")
    {
        Status = status;
    }

    public int Status { get; }
}
