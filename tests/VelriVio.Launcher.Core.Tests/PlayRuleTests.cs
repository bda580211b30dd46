/*
 * Tests the pure rules behind playing a world. ArgumentBuilder turns a version JSON and a launch
 * context into a command line, in both the arguments format and the legacy minecraftArguments
 * format. ClientModInstaller.ClientFiles filters manifest files for a runtime profile, and
 * EarlyWindow.Select picks or refuses the early-window entry. GameDefaults edits config/fml.toml
 * and options.txt in a game folder. xUnit builds a new instance for each test, so each test gets
 * its own temp folder, and Dispose deletes it.
 */
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.Launcher.Core.Mods;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>The rules P1 rests on: launch arguments, which manifest files reach the client, the
/// early-window pick and the game-folder defaults.</summary>
public sealed class PlayRuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("vv-rules-").FullName;

    /// <summary>
    /// The NeoForge 21.1.77 on 1.21.1 target. Tests vary its loader or loader version with `with`.
    /// </summary>
    static readonly MinecraftRuntimeProfile Neo = new("minecraft", 1, "1.21.1", "neoforge", "21.1.77", 21);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a single-value argument guarded by the given rules, or by none.
    /// </summary>
    static Argument Arg(string value, params Rule[] rules) => new([value], [.. rules]);

    [Fact]
    public void ArgumentBuilder_applies_rules_fills_placeholders_and_reads_legacy_arguments()
    {
        var linux = new PlatformInfo("linux", "x86_64");
        var ctx = new LaunchContext
        {
            PlayerName = "Steve", PlayerUuid = "u1", AccessToken = "tok", GameDirectory = "/g", AssetsRoot = "/a",
            NativesDirectory = "/n", LibraryDirectory = "/l", ClasspathEntries = ["/l/a.jar", "/v/c.jar"], RamMb = 2048,
            ServerAddress = "play.example:25570", ExtraJvmArgs = ["-Duc.x=1"],
        };
        // Game arguments guarded by this rule appear in the output, so setting ServerAddress turns
        // on is_quick_play_multiplayer.
        var quickPlay = new Rule("allow", null, new() { ["is_quick_play_multiplayer"] = true });
        var modern = new VersionJson("1.21.1", null, "release", "Main", new Arguments(
                [Arg("--username"), Arg("${auth_player_name}"), Arg("--dir"), Arg("${game_directory}"),
                 Arg("--width", new Rule("allow", null, new() { ["has_custom_resolution"] = true })),
                 new(["--quickPlayMultiplayer", "${quickPlayMultiplayer}"], [quickPlay])],
                [Arg("-XstartOnFirstThread", new Rule("allow", new OsRule("osx", null, null), null)),
                 Arg("-Dlinux-off", new Rule("allow", null, null), new Rule("disallow", new OsRule("linux", null, null), null)),
                 Arg("-Djava.library.path=${natives_directory}"), Arg("-cp"), Arg("${classpath}"), Arg("-Dx=${nope}")]),
            null, new AssetIndexRef("17", "", 0, 0, ""), null, null, [], null);
        // Traced order: extra JVM args, then -Xmx from RamMb, then the version's jvm args. Among
        // these, the osx-only flag is dropped and -Dlinux-off loses to its later disallow-linux
        // rule. The classpath is joined with ':' on Linux, and the unknown ${nope} stays verbatim.
        // Then come the main class and the game args. --width is dropped for lack of a custom
        // resolution.
        Assert.Equal(["-Duc.x=1", "-Xmx2048M", "-Djava.library.path=/n", "-cp", "/l/a.jar:/v/c.jar", "-Dx=${nope}",
                "Main", "--username", "Steve", "--dir", "/g", "--quickPlayMultiplayer", "play.example:25570"],
            ArgumentBuilder.Build(modern, "java", ctx, linux).Arguments);

        // The legacy string has a double space, which must not produce an empty argument.
        var legacy = modern with
        {
            Arguments = null, AssetIndex = null, Assets = "pre-1.6",
            MinecraftArguments = "--username ${auth_player_name} --session ${auth_session}  --assetIndex ${assets_index_name}",
        };
        // Extra JVM args are cleared so the expected list starts at -Xmx.
        var cmd = ArgumentBuilder.Build(legacy, "java", ctx with { ExtraJvmArgs = [] }, new PlatformInfo("windows", "x86_64"));
        // With no jvm arguments list, the builder supplies the natives path and -cp itself,
        // joining with ';' on Windows. ${auth_session} becomes token:<token>:<uuid>. The asset
        // index name falls back to Assets when AssetIndex is null. The server address is split
        // into --server and --port.
        Assert.Equal(["-Xmx2048M", "-Djava.library.path=/n", "-cp", "/l/a.jar;/v/c.jar", "Main", "--username", "Steve",
                "--session", "token:tok:u1", "--assetIndex", "pre-1.6", "--server", "play.example", "--port", "25570"],
            cmd.Arguments);
        Assert.Equal("/g", cmd.WorkingDirectory);
    }

    /// <summary>
    /// Builds a manifest entry with size 1, a 64-character sha256 and a URL under the CDN base.
    /// Side defaults to client, and loader, Minecraft version, mod id and kind are unset unless
    /// given.
    /// </summary>
    static ManifestFile File_(string path, string side = "client", string? loader = null, string? mc = null,
        string? modId = null, string? kind = null) =>
        new(path, 1, new string('a', 64), "https://cdn.example/" + path, side, modId, null, mc, loader, kind);

    [Fact]
    public void ClientFiles_leave_out_server_files_other_targets_and_the_early_window_and_only_mods_jars_are_mods()
    {
        var early = EarlyEntry("1.0.0");
        List<ManifestFile> files =
        [
            File_("mods/client.jar", loader: "neoforge", mc: "1.21.1", kind: "mod"), File_("config/a.toml", side: "both"),
            File_("mods/server.jar", side: "SERVER"), File_("mods/fabric.jar", loader: "fabric"),
            File_("mods/old.jar", mc: "1.20.1"), early, File_("mods/pack.zip", kind: "resource"),
        ];
        // Kept: the matching NeoForge mod, the side "both" config and the resource zip. Dropped:
        // side SERVER (matched regardless of case), the Fabric jar, the 1.20.1 jar and the
        // early-window entry, which is handled by EarlyWindow instead.
        var client = ClientModInstaller.ClientFiles(files, Neo);
        Assert.Equal(["mods/client.jar", "config/a.toml", "mods/pack.zip"], client.Select(f => f.Path));
        // Only the jar under mods counts as a client mod. The zip there has kind resource and does
        // not.
        Assert.Equal([true, false, false], client.Select(ClientModInstaller.IsClientMod));
    }

    /// <summary>
    /// Builds an entry with every field EarlyWindow.Select checks: its manifest path, a
    /// 64-character hash, side client, its mod id and version, 1.21.1, neoforge and its kind.
    /// </summary>
    static ManifestFile EarlyEntry(string version) =>
        new(EarlyWindow.ManifestPath(version), 10, new string('b', 64), "https://cdn.example/ew.jar", "client",
            EarlyWindow.ModId, version, "1.21.1", "neoforge", EarlyWindow.Kind);

    [Fact]
    public void EarlyWindow_is_picked_only_once_well_formed_for_neoforge_21_1_on_1_21_1()
    {
        var entry = EarlyEntry("1.0.0");
        (ManifestFile?, string?) Pick(MinecraftRuntimeProfile rp, params ManifestFile[] files) =>
            (EarlyWindow.Select(files, rp, out var reason), reason);

        // Ordinary files next to the entry do not stop it being picked.
        Assert.Equal((entry, null), Pick(Neo, File_("mods/a.jar"), entry));
        Assert.Equal((null, "loader fabric"), Pick(Neo with { Loader = "fabric" }, entry));
        Assert.Equal((null, "no manifest entry"), Pick(Neo, File_("mods/a.jar")));
        // Loader version 21.10.1 is outside what the early window supports on 1.21.1.
        Assert.Equal((null, "NeoForge/Minecraft version not supported"), Pick(Neo with { LoaderVersion = "21.10.1" }, entry));
        // A changed path, a bad hash or a server side each make the entry malformed, not merely
        // missing.
        Assert.Equal((null, "manifest entry malformed or for another target"),
            Pick(Neo, entry with { Path = "libraries/velrivio-earlywindow.jar" }));
        Assert.Equal((null, "manifest entry malformed or for another target"), Pick(Neo, entry with { Sha256 = "xyz" }));
        Assert.Equal((null, "manifest entry malformed or for another target"), Pick(Neo, entry with { Side = "server" }));
        // Two entries of different versions are refused rather than one being chosen.
        Assert.Equal((null, "manifest lists the early window twice"), Pick(Neo, entry, EarlyEntry("1.0.1")));
    }

    [Fact]
    public void GameDefaults_pin_our_early_window_for_neoforge_only_revert_only_our_pin_and_keep_player_options()
    {
        var fml = Path.Combine(_dir, "config", "fml.toml");
        var options = Path.Combine(_dir, "options.txt");

        // With Fabric, fml.toml is not created, and a missing options.txt is written with the dark
        // loading background on.
        GameDefaults.Apply(_dir, "fabric", earlyWindowOnClasspath: true);
        Assert.False(File.Exists(fml));
        Assert.Equal("darkMojangStudiosBackground:true\n", File.ReadAllText(options));

        Directory.CreateDirectory(Path.GetDirectoryName(fml)!);
        File.WriteAllText(fml, "earlyWindowControl = true\n[loading]\nearlyWindowProvider = \"other\"\n");
        File.WriteAllText(options, "fov:1\ndarkMojangStudiosBackground:false");
        // With the early window present, our provider line is inserted at the top level before the
        // first table, so the earlyWindowProvider under [loading] is left alone. The existing
        // options.txt is left untouched, including the player's false and its missing final
        // newline.
        GameDefaults.Apply(_dir, "neoforge", earlyWindowOnClasspath: true);
        Assert.Equal("earlyWindowControl = true\nearlyWindowProvider = \"velrivio\"\n[loading]\nearlyWindowProvider = \"other\"\n",
            File.ReadAllText(fml));
        Assert.Equal("fov:1\ndarkMojangStudiosBackground:false", File.ReadAllText(options));

        // Without the early window on the classpath, only our "velrivio" value is reverted to
        // "fmlearlywindow".
        GameDefaults.Apply(_dir, "neoforge", earlyWindowOnClasspath: false);
        Assert.StartsWith("earlyWindowControl = true\nearlyWindowProvider = \"fmlearlywindow\"\n[loading]", File.ReadAllText(fml));
        File.WriteAllText(fml, "  earlyWindowProvider = 'mine' # set by the player\n");
        // A provider line written by the player, with different quoting, indent and a comment, is
        // not ours and is kept byte for byte.
        GameDefaults.Apply(_dir, "neoforge", earlyWindowOnClasspath: false);
        Assert.Equal("  earlyWindowProvider = 'mine' # set by the player\n", File.ReadAllText(fml));
    }
}
