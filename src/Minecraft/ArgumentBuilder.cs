using System.Globalization;
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Turns a (merged) version JSON and a <see cref="LaunchContext"/> into the Java command line:
/// JVM arguments, main class, game arguments, with every <c>${...}</c> placeholder filled in.
/// </summary>
public static partial class ArgumentBuilder
{
    /// <summary>Builds the command; the working directory is the game directory.</summary>
    /// <remarks>
    /// Order: the context's extra JVM options, <c>-Xmx</c>, the version's JVM arguments (1.13+
    /// <c>arguments.jvm</c>, or the classic natives path and <c>-cp</c>), the main class, then the
    /// game arguments (<c>arguments.game</c> or the legacy <c>minecraftArguments</c>).
    /// </remarks>
    public static LaunchCommand Build(VersionJson version, string javaPath, LaunchContext ctx, PlatformInfo platform)
    {
        var resolution = ctx.Width is not null && ctx.Height is not null;
        // Quick play is used only when the version has the argument; older versions get --server/--port.
        var quickPlay = ctx.ServerAddress is not null && (version.Arguments?.Game ?? [])
            .Any(a => a.Values.Any(v => v.Contains("${quickPlayMultiplayer}", StringComparison.Ordinal)));
        var features = new HashSet<string>();
        if (resolution) features.Add("has_custom_resolution");
        if (quickPlay) features.Add("is_quick_play_multiplayer");

        var raw = new List<string>();
        if (version.Arguments is { } modern)
            raw.AddRange(Allowed(modern.Jvm, platform, features));
        else
            raw.AddRange(["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        raw.Add(version.MainClass ?? throw new InvalidManifestException($"version {version.Id} has no mainClass"));
        if (version.Arguments is { } game)
            raw.AddRange(Allowed(game.Game, platform, features));
        else
            raw.AddRange(version.MinecraftArguments?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? []);

        var vars = Variables(version, ctx, platform);
        var args = new List<string>(ctx.ExtraJvmArgs) { $"-Xmx{ctx.RamMb}M" };
        // A placeholder without a value (e.g. an unknown one) is left as written.
        args.AddRange(raw.Select(a => Placeholder().Replace(a, m => vars.GetValueOrDefault(m.Groups[1].Value) ?? m.Value)));

        if (ctx.ServerAddress is { } server && !quickPlay)
        {
            // "host:port" or a bare host (the game then uses its default port).
            var colon = server.LastIndexOf(':');
            args.AddRange(colon > 0
                ? ["--server", server[..colon], "--port", server[(colon + 1)..]]
                : ["--server", server]);
        }
        return new LaunchCommand(javaPath, args, ctx.GameDirectory);
    }

    /// <summary>The values of the arguments whose rules allow them on this platform with these features.</summary>
    static IEnumerable<string> Allowed(List<Argument>? list, PlatformInfo platform, IReadOnlySet<string> features) =>
        (list ?? []).Where(a => Rules.IsAllowed(a.Rules, platform, features)).SelectMany(a => a.Values);

    /// <summary>Placeholder values; null ones (no window size, no server) stay unfilled.</summary>
    static Dictionary<string, string?> Variables(VersionJson version, LaunchContext ctx, PlatformInfo platform) => new()
    {
        ["auth_player_name"] = ctx.PlayerName,
        ["auth_uuid"] = ctx.PlayerUuid,
        ["auth_access_token"] = ctx.AccessToken,
        ["auth_session"] = $"token:{ctx.AccessToken}:{ctx.PlayerUuid}", // pre-1.6 session format
        ["auth_xuid"] = "",
        ["clientid"] = "",
        ["user_type"] = "msa",
        ["user_properties"] = "{}",
        ["version_name"] = version.Id,
        ["version_type"] = version.Type ?? "release",
        ["game_directory"] = ctx.GameDirectory,
        ["assets_root"] = ctx.AssetsRoot,
        ["game_assets"] = ctx.AssetsRoot,
        ["assets_index_name"] = version.AssetIndex?.Id ?? version.Assets ?? "legacy",
        ["natives_directory"] = ctx.NativesDirectory,
        ["library_directory"] = ctx.LibraryDirectory,
        ["classpath"] = string.Join(platform.ClasspathSeparator, ctx.ClasspathEntries),
        ["classpath_separator"] = platform.ClasspathSeparator,
        ["launcher_name"] = "velrivio-launcher",
        ["launcher_version"] = typeof(ArgumentBuilder).Assembly.GetName().Version?.ToString(3) ?? "0",
        ["resolution_width"] = ctx.Width?.ToString(CultureInfo.InvariantCulture),
        ["resolution_height"] = ctx.Height?.ToString(CultureInfo.InvariantCulture),
        ["quickPlayMultiplayer"] = ctx.ServerAddress,
    };

    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex Placeholder();
}
