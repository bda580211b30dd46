namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Everything about one launch that is not in the version JSON: the signed-in player, the install
/// folders, memory, optional window size and server to join, and launcher JVM options.
/// </summary>
public sealed record LaunchContext
{
    public string PlayerName { get; init; } = "";
    public string PlayerUuid { get; init; } = "";
    public string AccessToken { get; init; } = "";
    /// <summary>The instance folder; also the process working directory.</summary>
    public string GameDirectory { get; init; } = "";
    public string AssetsRoot { get; init; } = "";
    public string NativesDirectory { get; init; } = "";
    public string LibraryDirectory { get; init; } = "";
    /// <summary>Absolute jar paths, in classpath order.</summary>
    public IReadOnlyList<string> ClasspathEntries { get; init; } = [];
    /// <summary>Maximum heap in MiB (<c>-Xmx</c>).</summary>
    public int RamMb { get; init; }
    /// <summary>Server to join on start, <c>host</c> or <c>host:port</c>; null opens the title screen.</summary>
    public string? ServerAddress { get; init; }
    /// <summary>Window size; used only when both are set.</summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>Launcher JVM options, placed before every other JVM argument.</summary>
    public IReadOnlyList<string> ExtraJvmArgs { get; init; } = [];
}
