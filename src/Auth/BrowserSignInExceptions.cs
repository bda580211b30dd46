namespace VelriVio.Launcher.Core.Auth;

/// <summary>
/// Thrown when the user dismisses the browser sign-in.
/// </summary>
public sealed class BrowserSignInCancelledException : LauncherException
{
    /// <summary>The user closed the sign-in before completing it.</summary>
    public BrowserSignInCancelledException()
        : base("Sign-in was cancelled.", null) { }
}

/// <summary>
/// Thrown when browser sign-in does not complete in time.
/// </summary>
public sealed class BrowserSignInTimeoutException : LauncherException
{
    /// <summary>The sign-in expired without completing.</summary>
    public BrowserSignInTimeoutException()
        : base("The browser sign-in timed out. Try again.", null) { }
}
