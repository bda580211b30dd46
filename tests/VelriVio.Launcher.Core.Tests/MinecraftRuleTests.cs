/*
 * Tests the version-JSON rule engine and the code that turns version files into libraries and
 * loader-install arguments. Rule lists are checked against a platform and a feature set. Natives
 * classifiers are matched to an OS and architecture. A loader version is merged over vanilla, and
 * library lists are filtered and completed from locked Fabric hashes. NeoForge install arguments
 * are expanded and checked. Every input is JSON parsed with the launcher's own serializer options,
 * so camelCase names such as "mainClass" and "inheritsFrom" bind as they do in production. The
 * tests share no state beyond the static Linux platform.
 */
using System.Text.Json;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Tests;

public sealed class MinecraftRuleTests
{
    static readonly PlatformInfo Linux = new("linux", "x86_64");

    /// <summary>
    /// Uses the launcher's Json.Options rather than defaults so the JSON binds the way the launcher
    /// reads it. Parsing the text "null" as List&lt;Rule&gt;? yields null, which is how the first
    /// rule row tests a library with no rules.
    /// </summary>
    static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json, Json.Options)!;

    /// <summary>
    /// Worked rows: with allow-all then disallow-osx, osx matches both rules and the last one
    /// (disallow) wins, while linux matches only the first. A rule for windows, or for linux/arm64,
    /// matches nothing on linux/x86_64, so the result is denied. A features rule matches only when
    /// the feature's presence equals its value: has_custom_resolution:true needs the feature in the
    /// set. is_demo_user:false matches because the feature is absent.
    /// </summary>
    [Theory]
    [InlineData("null", "linux", "x86_64", null, true)]
    [InlineData("""[{"action":"allow"},{"action":"disallow","os":{"name":"osx"}}]""", "osx", "arm64", null, false)]
    [InlineData("""[{"action":"allow"},{"action":"disallow","os":{"name":"osx"}}]""", "linux", "x86_64", null, true)]
    [InlineData("""[{"action":"allow","os":{"name":"windows"}}]""", "linux", "x86_64", null, false)]
    [InlineData("""[{"action":"allow","os":{"name":"linux","arch":"arm64"}}]""", "linux", "x86_64", null, false)]
    [InlineData("""[{"action":"allow","features":{"has_custom_resolution":true}}]""", "linux", "x86_64", "has_custom_resolution", true)]
    [InlineData("""[{"action":"allow","features":{"has_custom_resolution":true}}]""", "linux", "x86_64", null, false)]
    [InlineData("""[{"action":"allow","features":{"is_demo_user":false}}]""", "linux", "x86_64", null, true)]
    public void Rules_take_the_last_matching_rule_and_deny_when_none_matches(string rules, string os, string arch, string? feature, bool allowed)
        => Assert.Equal(allowed, Rules.IsAllowed(Parse<List<Rule>?>(rules), new PlatformInfo(os, arch),
            feature is null ? null : new HashSet<string> { feature }));

    /// <summary>
    /// A classifier without an arch suffix matches only x86_64, so natives-macos is refused on
    /// osx/arm64. A suffix must equal the platform arch exactly, so -x86 does not match x86_64. The
    /// macOS classifier says "macos" while the platform name is "osx".
    /// </summary>
    [Theory]
    [InlineData("natives-linux", "linux", "x86_64", true)]
    [InlineData("natives-linux-arm64", "linux", "x86_64", false)]
    [InlineData("natives-linux-arm64", "linux", "arm64", true)]
    [InlineData("natives-macos", "osx", "arm64", false)]
    [InlineData("natives-macos-arm64", "osx", "arm64", true)]
    [InlineData("natives-windows", "windows", "x86_64", true)]
    [InlineData("natives-windows-x86", "windows", "x86_64", false)]
    public void A_natives_jar_is_chosen_by_os_and_arch(string classifier, string os, string arch, bool matches)
        => Assert.Equal(matches, Rules.NativeVariantMatches("org.lwjgl:lwjgl:3.3.3:" + classifier, new PlatformInfo(os, arch)));

    [Fact]
    public void Merge_puts_the_loader_first_overriding_vanilla_per_group_and_artifact_and_appends_its_arguments()
    {
        // Vanilla lists lwjgl twice: once as the plain artifact and once with the natives-linux
        // classifier.
        var vanilla = Parse<VersionJson>("""
            {"id":"1.21.1","type":"release","mainClass":"Main","assets":"17",
             "arguments":{"game":["--vanilla"],"jvm":["-Dvanilla"]},
             "libraries":[{"name":"a:b:1"},{"name":"org.lwjgl:lwjgl:3.3.3"},{"name":"org.lwjgl:lwjgl:3.3.3:natives-linux"}]}
            """);
        // The loader brings a newer lwjgl and no jvm arguments, type or assets of its own.
        var loader = Parse<VersionJson>("""
            {"id":"loader-1","inheritsFrom":"1.21.1","mainClass":"Loader","arguments":{"game":["--loader"]},
             "libraries":[{"name":"org.lwjgl:lwjgl:3.3.4"},{"name":"x:y:1"}]}
            """);

        var merged = VersionResolver.Merge(vanilla, loader);

        // Loader libraries come first. The loader's lwjgl 3.3.4 replaces vanilla's plain lwjgl
        // 3.3.3, but the natives-linux entry stays, so the override key includes the classifier
        // and not only group and artifact.
        Assert.Equal(["org.lwjgl:lwjgl:3.3.4", "x:y:1", "a:b:1", "org.lwjgl:lwjgl:3.3.3:natives-linux"], merged.Libraries.Select(l => l.Name));
        // Game arguments are concatenated vanilla then loader, while jvm arguments come from
        // vanilla alone because the loader supplies none.
        Assert.Equal(["--vanilla", "--loader"], merged.Arguments!.Game.SelectMany(a => a.Values));
        Assert.Equal(["-Dvanilla"], merged.Arguments.Jvm.SelectMany(a => a.Values));
        // Id and main class come from the loader, inheritsFrom is cleared once merged, and type
        // and assets fall back to vanilla's.
        Assert.Equal(("loader-1", "Loader", null, "release", "17"), (merged.Id, merged.MainClass, merged.InheritsFrom, merged.Type, merged.Assets));
    }

    [Fact]
    public void SelectLibraries_applies_rules_picks_natives_and_builds_fabric_artifacts_from_locked_hashes()
    {
        // Builds a downloads artifact with a fixed 40-character sha1 and size 3; the $$ raw string
        // keeps single braces literal.
        static string Art(string path) => $$"""{"path":"{{path}}","sha1":"{{new string('1', 40)}}","size":3,"url":"https://libraries.minecraft.net/{{path}}"}""";
        // Expected on linux/x86_64: plain is kept, osx-only is dropped, the x86_64 natives jar is
        // kept and the arm64 one dropped. The old-style natives map expands ${arch} to 64 and
        // takes that classifier. Intermediary has no downloads and gets its artifact from the
        // locked hash table. Unhashed is dropped.
        var version = Parse<VersionJson>($$$"""
            {"id":"v","libraries":[
              {"name":"a:plain:1","downloads":{"artifact":{{{Art("a/plain.jar")}}} } },
              {"name":"a:osx-only:1","rules":[{"action":"allow","os":{"name":"osx"}}],"downloads":{"artifact":{{{Art("a/osx.jar")}}} } },
              {"name":"org.lwjgl:lwjgl:3.3.3:natives-linux","downloads":{"artifact":{{{Art("l/linux.jar")}}} } },
              {"name":"org.lwjgl:lwjgl:3.3.3:natives-linux-arm64","downloads":{"artifact":{{{Art("l/arm64.jar")}}} } },
              {"name":"old:natives:1","natives":{"linux":"natives-linux-${arch}"},"downloads":{"classifiers":{"natives-linux-64":{{{Art("o/64.jar")}}} } } },
              {"name":"net.fabricmc:intermediary:1.21.1"},
              {"name":"net.fabricmc:unhashed:1"}]}
            """);
        // The Fabric entries hold the coordinate, the Maven repository base and the sha1. The
        // unhashed entry has a null sha1, and its library is left out of the result.
        var fabric = new Dictionary<string, FabricLibraryHash>
        {
            ["net.fabricmc:intermediary:1.21.1"] = new("net.fabricmc:intermediary:1.21.1", "https://maven.fabricmc.net/", new string('2', 40), null),
            ["net.fabricmc:unhashed:1"] = new("net.fabricmc:unhashed:1", "https://maven.fabricmc.net/", null, null),
        };

        var libs = VersionResolver.SelectLibraries(version, Linux, fabric);

        // The Fabric path follows Maven layout: group dots become folders, then artifact, version
        // and artifact-version.jar.
        Assert.Equal(["a/plain.jar", "l/linux.jar", "o/64.jar", "net/fabricmc/intermediary/1.21.1/intermediary-1.21.1.jar"], libs.Select(l => l.Path));
        // Both natives sources are flagged native: the classifier jar and the old natives-map jar.
        Assert.Equal([false, true, true, false], libs.Select(l => l.IsNative));
        // The Fabric download URL is the repository base followed by that Maven path.
        Assert.Equal("https://maven.fabricmc.net/net/fabricmc/intermediary/1.21.1/intermediary-1.21.1.jar", libs[^1].Artifact.Url);
        // On x86 the old natives template asks for natives-linux-32, which this library does not offer.
        Assert.DoesNotContain(VersionResolver.SelectLibraries(version, new PlatformInfo("linux", "x86"), fabric), l => l.Name == "old:natives:1");
    }

    [Fact]
    public void ResolveArg_maps_coordinates_under_libraries_strips_literals_and_refuses_unknown_variables()
    {
        // The expected paths are built with Path.Combine, so the test holds on both separator
        // styles.
        var libraries = Path.Combine(Path.GetTempPath(), "vv-libraries");
        var data = new Dictionary<string, string> { ["ROOT"] = "/games", ["SIDE"] = "client" };

        // A bracketed coordinate resolves to a jar under the libraries folder, with the classifier
        // appended as "-fat".
        Assert.Equal(Path.Combine(libraries, "net", "neoforged", "tool", "2", "tool-2-fat.jar"),
            NeoForgeInstaller.ResolveArg("[net.neoforged:tool:2:fat]", data, libraries));
        // A single-quoted argument loses its quotes and keeps {ROOT} unexpanded.
        Assert.Equal("keep {ROOT}", NeoForgeInstaller.ResolveArg("'keep {ROOT}'", data, libraries));
        Assert.Equal("/games/libs --side=client", NeoForgeInstaller.ResolveArg("{ROOT}/libs --side={SIDE}", data, libraries));
        // A lone quote is too short to be a quoted literal and comes back unchanged.
        Assert.Equal("'", NeoForgeInstaller.ResolveArg("'", data, libraries));
        // A variable missing from the data map is an install error, not text left in place.
        Assert.Throws<LoaderInstallException>(() => NeoForgeInstaller.ResolveArg("{MOJMAPS}", data, libraries));
        // A ".." coordinate segment is rejected before it can be joined under the libraries
        // folder.
        Assert.Throws<UnsafePathException>(() => NeoForgeInstaller.ResolveArg("[a:b:..]", data, libraries));
    }

    [Fact]
    public void CheckConsistency_refuses_an_installer_for_another_game_version_id_or_without_a_main_class()
    {
        // The profile names Minecraft 1.21.1. The version below is the NeoForge 21.1.77 version
        // JSON that inherits from it.
        var profile = new InstallProfile(1, "/version.json", "1.21.1", null, null, null);
        var version = Parse<VersionJson>("""{"id":"neoforge-21.1.77","inheritsFrom":"1.21.1","mainClass":"Main"}""");
        // The consistent case must not throw.
        NeoForgeInstaller.CheckConsistency(profile, version, "1.21.1", "21.1.77");

        Assert.Throws<LoaderInstallException>(() => NeoForgeInstaller.CheckConsistency(profile with { Minecraft = "1.20.1" }, version, "1.21.1", "21.1.77"));
        Assert.Throws<LoaderInstallException>(() => NeoForgeInstaller.CheckConsistency(profile, version with { InheritsFrom = "1.20.1" }, "1.21.1", "21.1.77"));
        // The loader version 21.1.78 does not match the id neoforge-21.1.77.
        Assert.Throws<LoaderInstallException>(() => NeoForgeInstaller.CheckConsistency(profile, version, "1.21.1", "21.1.78"));
        // A whitespace-only main class counts as missing.
        Assert.Throws<LoaderInstallException>(() => NeoForgeInstaller.CheckConsistency(profile, version with { MainClass = " " }, "1.21.1", "21.1.77"));
    }
}
