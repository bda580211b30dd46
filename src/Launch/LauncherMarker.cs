namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// The launch marker: system properties telling the game's client mod that this launcher started it,
/// against which backend, for which account and (optionally) which server. Same <c>uc.</c> naming as
/// the <see cref="DiagProfile"/> properties.
/// </summary>
public static class LauncherMarker
{
    /// <summary>The marker as <c>-D</c> JVM arguments; no server property when <paramref name="serverAddress"/> is null.</summary>
    public static IEnumerable<string> JvmArgs(string backendUrl, string? serverAddress, string username)
    {
        yield return "-Duc.launcher.backend=" + backendUrl;
        if (serverAddress is not null) yield return "-Duc.launcher.server=" + serverAddress;
        yield return "-Duc.launcher.user=" + username;
    }
}
