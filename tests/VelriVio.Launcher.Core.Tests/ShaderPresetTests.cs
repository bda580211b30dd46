/*
 * Checks how option files are seeded for shader packs. Each zip in shaderpacks that has no option
 * file (zip path plus .txt) either receives a copy of an earlier version's option file or gets a
 * profile picked for the GPU. A picked profile is read from shaders/shaders.properties inside the
 * zip and written out. Needed reports whether any pack still lacks options, GpuPresets.Pick maps a
 * GPU name to a preset and rule, and ProfileValues parses one profile's line.
 */
using System.IO.Compression;
using VelriVio.Launcher.Core.Shaders;

namespace VelriVio.Launcher.Core.Tests;

public sealed class ShaderPresetTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own game folder, so packs and option files never carry over
    /// between tests.
    /// </summary>
    readonly string _game = Directory.CreateTempSubdirectory("vv-shaders-").FullName;
    string Packs => Path.Combine(_game, "shaderpacks");

    /// <summary>
    /// In the LOW profile, "!SSAO" turns SSAO off. ULTRA continues onto the next line with a
    /// backslash and then refers to profile.HIGH, which is not defined here and leaves nothing in
    /// the written options.
    /// </summary>
    const string Properties =
        "profile.LOW=shadowMapResolution=1024 !SSAO\n" +
        "profile.ULTRA=shadowMapResolution=4096 \\\n  SSAO BLOOM profile.HIGH\n";

    public void Dispose() => Directory.Delete(_game, true);

    /// <summary>
    /// Writes a zip named name under shaderpacks, with or without a properties entry, and returns
    /// its path. The seeder writes that path plus .txt.
    /// </summary>
    string Pack(string name, string? properties = Properties)
    {
        Directory.CreateDirectory(Packs);
        var path = Path.Combine(Packs, name);
        // Disposing the archive on return finalizes the zip, so the seeder can open it afterwards.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        if (properties is not null)
        {
            using var w = new StreamWriter(zip.CreateEntry("shaders/shaders.properties").Open());
            w.Write(properties);
        }
        return path;
    }

    [Fact]
    public void A_new_pack_gets_the_profile_picked_for_the_card()
    {
        var pack = Pack("Lumora_1.2.zip");
        Assert.True(ShaderPresetSeeder.Needed(_game));

        // "RTX 4080" matches the nvidia-rtx-high rule, so ULTRA is picked. Its options are written
        // one per line: a bare name becomes true, and the continuation is joined.
        var seeded = ShaderPresetSeeder.Seed(_game, "NVIDIA GeForce RTX 4080/PCIe/SSE2");

        Assert.Equal([new ShaderPresetSeeder.Seeded("Lumora_1.2.zip", "ULTRA", "nvidia-rtx-high")], seeded);
        Assert.Equal("shadowMapResolution=4096\nSSAO=true\nBLOOM=true\n", File.ReadAllText(pack + ".txt"));
        Assert.False(ShaderPresetSeeder.Needed(_game));
    }

    /// <summary>
    /// Rules are tried in order and the first match wins, so a laptop RTX 4060 gets
    /// nvidia-rtx/HIGH. A GPU name no rule matches, including a blank one, gets LOW with no rule.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 4060 Laptop GPU", "HIGH", "nvidia-rtx")]
    [InlineData("AMD Radeon RX 7900 XTX", "ULTRA", "amd-rx-6000-7000-high")]
    [InlineData("AMD Radeon RX 6600", "HIGH", "amd-rx-6000-7000")]
    [InlineData("Apple M2 Max", "HIGH", "apple-m-pro-max")]
    [InlineData("Apple M1", "MEDIUM", "apple-m")]
    [InlineData("Intel(R) Arc(TM) A770 Graphics", "MEDIUM", "intel-arc")]
    [InlineData("Intel(R) UHD Graphics 620", "LOW", "intel-integrated")]
    [InlineData("Mesa llvmpipe", "LOW", null)]
    [InlineData("  ", "LOW", null)]
    public void Gpu_table_takes_the_first_matching_rule_or_the_fallback(string gpu, string preset, string? rule) =>
        Assert.Equal((preset, rule), GpuPresets.Pick(gpu));

    [Theory]
    [InlineData(null, "Lumora_1.10.zip.txt")]
    [InlineData("shaderPack=Other.zip\nshaderPack=Lumora_1.9.zip\n", "Lumora_1.9.zip.txt")]
    public void A_new_pack_version_keeps_the_players_option_file(string? iris, string source)
    {
        // Creates packs 1.9 and 1.10, each with its own option file, before the new 2.0 pack with
        // none.
        foreach (var v in new[] { "1.9", "1.10" })
            File.WriteAllText(Pack($"Lumora_{v}.zip") + ".txt", $"from={v}\n");
        var pack = Pack("Lumora_2.0.zip");
        if (iris is not null)
        {
            Directory.CreateDirectory(Path.Combine(_game, "config"));
            File.WriteAllText(Path.Combine(_game, "config", "iris.properties"), iris);
        }

        // Version order is numeric: without iris.properties, 1.10 counts as newer than 1.9. A
        // shaderPack line in iris.properties naming Lumora_1.9.zip takes precedence over the
        // newest version.
        var seeded = ShaderPresetSeeder.Seed(_game, "Apple M1");

        Assert.Equal([new ShaderPresetSeeder.Seeded("Lumora_2.0.zip", "copied", null, source)], seeded);
        Assert.Equal(File.ReadAllText(Path.Combine(Packs, source)), File.ReadAllText(pack + ".txt"));
        // Copying leaves the source option file unchanged.
        Assert.Equal("from=1.9\n", File.ReadAllText(Path.Combine(Packs, "Lumora_1.9.zip.txt")));
    }

    [Fact]
    public void Option_files_come_from_the_previous_game_folder_and_packs_without_a_profile_stay_unseeded()
    {
        // A second temp folder plays the previous game folder; finally deletes it even when an
        // assertion fails.
        var previous = Directory.CreateTempSubdirectory("vv-shaders-prev-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(previous, "shaderpacks"));
            File.WriteAllText(Path.Combine(previous, "shaderpacks", "Lumora_1.0.zip.txt"), "mine=1\n");
            var pack = Pack("Lumora_1.1.zip");
            // With no GPU name and no option file in this game folder, the previous folder's
            // Lumora_1.0 options are copied to 1.1.
            Assert.Equal("copied", Assert.Single(ShaderPresetSeeder.Seed(_game, null, previous)).Preset);
            Assert.Equal("mine=1\n", File.ReadAllText(pack + ".txt"));

            // No line for MEDIUM here, and no properties at all in the other pack.
            File.Delete(pack + ".txt");
            File.Delete(pack);
            Pack("Lumora_3.zip");
            Pack("Lumora_4.zip", properties: null);
            // Apple M1 picks MEDIUM, which Lumora_3 does not define and Lumora_4 has no properties
            // for. Neither is seeded, so Needed stays true.
            Assert.Empty(ShaderPresetSeeder.Seed(_game, "Apple M1"));
            Assert.True(ShaderPresetSeeder.Needed(_game));
        }
        finally { Directory.Delete(previous, true); }
    }

    [Fact]
    public void Profile_lines_join_continuations_and_match_the_whole_name()
    {
        var props = "profile.LOWEST=a=1\r\nprofile.LOW = x=b=c \\\r\n !y z profile.OTHER\r\nprofile.LOW=ignored";
        // LOWEST does not count as LOW, and spaces around "=" are trimmed. Each value splits at
        // its first "=", so "x=b=c" gives ("x","b=c"). "!y" gives false, the CRLF continuation is
        // joined, the profile.OTHER reference adds nothing, and the later profile.LOW line is
        // ignored.
        Assert.Equal([("x", "b=c"), ("y", "false"), ("z", "true")], ShaderPresetSeeder.ProfileValues(props, "LOW"));
        // A profile with no line yields null, not an empty list.
        Assert.Null(ShaderPresetSeeder.ProfileValues(props, "HIGH"));
    }
}
