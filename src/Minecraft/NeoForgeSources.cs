using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>Where NeoForge builds come from, and which version strings are accepted.</summary>
public static partial class NeoForgeSources
{
    /// <summary>
    /// Digit-led, with dot- or hyphen-separated parts of letters and digits: "21.1.77" and
    /// "21.1.0-beta" pass; "..", slashes, empty parts and a trailing newline do not.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+(?:[.-][0-9A-Za-z]+)*\z")]
    private static partial Regex VersionRx();

    /// <summary>True when the version is safe to use in a folder name and a URL path.</summary>
    public static bool IsValidVersion(string? version) => version is not null && VersionRx().IsMatch(version);

    /// <summary>The installer jar on the official NeoForge maven (its ".sha256" sits beside it).</summary>
    public static string InstallerUrl(string version) =>
        $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{version}/neoforge-{version}-installer.jar";
}
