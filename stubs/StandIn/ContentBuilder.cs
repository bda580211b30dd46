// Stand-in for the files on the official game-content hosts (section 4): generates them once per process,
// content-addressed, every hash and size computed from the bytes served. The client jar and the NeoForge
// processor jar are compiled from stubs/StandIn/java with the machine's javac; the Java runtime's bin/java
// is a script that runs the machine's java.
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.StandIn;

internal static class ContentBuilder
{
    const string GameMainClass = "net.minecraft.client.main.Main";
    const string ProcessorMainClass = "net.neoforged.installertools.Processor";
    const string Mojang = "https://libraries.minecraft.net/";
    const string FabricMaven = "https://maven.fabricmc.net/";
    const string NeoMaven = "https://maven.neoforged.net/releases/";
    const string RuntimeComponent = "java-runtime-delta";

    static readonly JsonSerializerOptions JsonOut = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly DateTimeOffset ZipTime = new(2024, 8, 8, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Every served file by its official URL, built on first use and shared by every server in the
    /// process (so javac runs once).</summary>
    public static readonly Lazy<Task<IReadOnlyDictionary<string, byte[]>>> Files = new(() => Task.Run(Build));

    static IReadOnlyDictionary<string, byte[]> Build()
    {
        const string mc = OfficialContent.MinecraftVersion;
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var classes = CompileJava();

        // Stores bytes under a URL whose "{sha1}" is their hash (Mojang's content-addressed layout).
        string Put(string url, byte[] bytes)
        {
            url = url.Replace("{sha1}", Sha1(bytes));
            files[url] = bytes;
            return url;
        }
        object Art(string url, byte[] bytes, string? path = null) => new { path, sha1 = Sha1(bytes), size = bytes.LongLength, url };
        object Lib(string name, string repo, byte[]? bytes = null, string? os = null, bool shipped = false)
        {
            var path = VersionResolver.MavenPath(name);
            // Each library jar made here holds only a text file naming its coordinates, unlike the
            // real artifacts on the Mojang and Maven hosts, which carry the library's classes.
            bytes ??= Jar(null, ("stand-in.txt", Utf8(name + "\n")));
            // A library shipped inside the NeoForge installer has an empty url.
            var url = shipped ? "" : Put(repo + path, bytes);
            return new
            {
                name,
                downloads = new { artifact = Art(url, bytes, path) },
                rules = os is null ? null : new[] { new { action = "allow", os = new { name = os } } },
            };
        }

        // Vanilla: client jar, a few libraries (one natives jar per OS and arch the library tells apart, one
        // osx-only jar), asset objects and their index, the version JSON and the manifest that names it.
        var client = Jar(GameMainClass, [.. classes.Where(c => c.Key.StartsWith("net/minecraft/")).Select(c => (c.Key, c.Value))]);
        var clientUrl = Put("https://piston-data.mojang.com/v1/objects/{sha1}/client.jar", client);
        (string Classifier, string Os, string File)[] natives =
        [
            ("natives-linux", "linux", "liblwjgl.so"), ("natives-linux-arm64", "linux", "liblwjgl.so"),
            ("natives-macos", "osx", "liblwjgl.dylib"), ("natives-macos-arm64", "osx", "liblwjgl.dylib"),
            ("natives-windows", "windows", "lwjgl.dll"), ("natives-windows-arm64", "windows", "lwjgl.dll"),
            ("natives-windows-x86", "windows", "lwjgl.dll"),
        ];
        // The natives jars carry a text file under the native library's file name, not a loadable
        // binary as the real LWJGL natives jars do.
        List<object> libraries =
        [
            Lib("com.mojang:brigadier:1.3.10", Mojang),
            Lib("com.google.code.gson:gson:2.11.0", Mojang),
            Lib("org.lwjgl:lwjgl:3.3.3", Mojang),
            .. natives.Select(n => Lib("org.lwjgl:lwjgl:3.3.3:" + n.Classifier, Mojang,
                Jar(null, (n.File, Utf8($"stand-in {n.Classifier} library\n"))), n.Os)),
            Lib("ca.weblite:java-objc-bridge:1.1", Mojang, os: "osx"),
        ];
        // These asset objects are short text, the icons included, not the PNG images and full
        // language and sound files the real asset host serves under these names.
        var icon = Utf8("stand-in icon\n");
        var assets = new Dictionary<string, byte[]>
        {
            ["icons/icon_16x16.png"] = icon,
            ["icons/icon_32x32.png"] = icon, // two names, one object
            ["minecraft/lang/en_us.json"] = Utf8("{\"menu.singleplayer\":\"Singleplayer\"}"),
            ["minecraft/sounds.json"] = Utf8("{}"),
        };
        foreach (var bytes in assets.Values)
            Put($"https://resources.download.minecraft.net/{Sha1(bytes)[..2]}/{Sha1(bytes)}", bytes);
        var index = Json(new { objects = assets.ToDictionary(a => a.Key, a => new { hash = Sha1(a.Value), size = a.Value.LongLength }) });
        var indexUrl = Put("https://piston-meta.mojang.com/v1/packages/{sha1}/17.json", index);
        object[] Allow(string feature) => [new { action = "allow", features = new Dictionary<string, bool> { [feature] = true } }];
        var version = Json(new
        {
            id = mc,
            type = "release",
            mainClass = GameMainClass,
            arguments = new
            {
                game = new object[]
                {
                    "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                    "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}",
                    new { rules = Allow("has_custom_resolution"), value = new[] { "--width", "${resolution_width}", "--height", "${resolution_height}" } },
                    new { rules = Allow("is_quick_play_multiplayer"), value = new[] { "--quickPlayMultiplayer", "${quickPlayMultiplayer}" } },
                },
                jvm = new object[]
                {
                    new { rules = new[] { new { action = "allow", os = new { name = "osx" } } }, value = "-XstartOnFirstThread" },
                    "-Djava.library.path=${natives_directory}", "-cp", "${classpath}",
                },
            },
            assetIndex = new { id = "17", sha1 = Sha1(index), size = index.LongLength, totalSize = assets.Values.Sum(a => a.LongLength), url = indexUrl },
            assets = "17",
            downloads = new { client = Art(clientUrl, client) },
            javaVersion = new { component = RuntimeComponent, majorVersion = 21 },
            libraries,
        });
        var versionUrl = Put($"https://piston-meta.mojang.com/v1/packages/{{sha1}}/{mc}.json", version);
        files["https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"] = Json(new
        {
            latest = new { release = mc, snapshot = mc },
            versions = new[] { new { id = mc, type = "release", url = versionUrl, sha1 = Sha1(version) } },
        });

        // Java runtime: one manifest per folder layout (a directory, the bin/java file, a link); Windows gets no
        // runtime, since a script cannot stand in for java.exe.
        var java = Utf8($"#!/bin/sh\n# Stand-in Java runtime: runs this machine's java.\nexec '{MachineJava()}' \"$@\"\n");
        var javaUrl = Put("https://piston-data.mojang.com/v1/objects/{sha1}/java", java);
        object Runtime(string home)
        {
            var manifest = Json(new
            {
                files = new Dictionary<string, object>
                {
                    [home + "bin"] = new { type = "directory" },
                    [home + "bin/java"] = new { type = "file", executable = true, downloads = new { raw = Art(javaUrl, java) } },
                    [home + "lib"] = new { type = "directory" },
                    [home + "lib/java"] = new { type = "link", target = "../bin/java" },
                },
            });
            var url = Put("https://piston-meta.mojang.com/v1/packages/{sha1}/manifest.json", manifest);
            return new[] { new { manifest = new { sha1 = Sha1(manifest), size = manifest.LongLength, url }, version = new { name = "21.0.3" } } };
        }
        object linux = Runtime(""), mac = Runtime("jre.bundle/Contents/Home/");
        // Each platform names a single component and there is no gamecore key, while the real
        // runtime list offers several components per platform.
        files["https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json"] =
            Json(new Dictionary<string, Dictionary<string, object>>
            {
                ["linux"] = new() { [RuntimeComponent] = linux },
                ["linux-i386"] = new() { [RuntimeComponent] = linux },
                ["mac-os"] = new() { [RuntimeComponent] = mac },
                ["mac-os-arm64"] = new() { [RuntimeComponent] = mac },
                ["windows-x64"] = new() { [RuntimeComponent] = Array.Empty<object>() },
                ["windows-x86"] = new() { [RuntimeComponent] = Array.Empty<object>() },
                ["windows-arm64"] = new() { [RuntimeComponent] = Array.Empty<object>() },
            });

        // Fabric: the loader list, the launcher profile and the maven jars; one library has no sha1 in the
        // profile, so its .sha1 side file is fetched and served.
        const string loader = OfficialContent.FabricLoaderVersion;
        var fabricLibs = new List<object>();
        foreach (var (name, withSha1) in new[] { ($"net.fabricmc:fabric-loader:{loader}", true), ($"net.fabricmc:intermediary:{mc}", false), ("org.ow2.asm:asm:9.7.1", true) })
        {
            var bytes = Jar(null, ("stand-in.txt", Utf8(name + "\n")));
            var url = Put(FabricMaven + VersionResolver.MavenPath(name), bytes);
            if (!withSha1) Put(url + ".sha1", Utf8(Sha1(bytes)));
            fabricLibs.Add(withSha1 ? new { name, url = FabricMaven, sha1 = Sha1(bytes), size = bytes.LongLength } : new { name, url = FabricMaven });
        }
        var fabricMeta = $"https://meta.fabricmc.net/v2/versions/loader/{mc}";
        // Each entry has only a loader object with version and stable. The real endpoint lists
        // every loader release, and its entries also carry intermediary and launcherMeta objects.
        files[fabricMeta] = Json(new[] { "0.16.6-beta.1", loader }.Select(v => new { loader = new { version = v, stable = v == loader } }));
        files[$"{fabricMeta}/{loader}/profile/json"] = Json(new
        {
            id = $"fabric-loader-{loader}-{mc}",
            inheritsFrom = mc,
            type = "release",
            mainClass = GameMainClass,
            arguments = new { game = Array.Empty<string>(), jvm = new[] { $"-DFabricMcEmu= {GameMainClass} " } },
            libraries = fabricLibs,
        });

        // NeoForge: the installer (install_profile.json spec 1, version.json, maven/ libraries, a data file),
        // its processor and universal jar on the maven, and the installer's .sha256. The processor writes
        // PATCHED as a copy of the client jar, so PATCHED_SHA is the client jar's hash.
        const string neo = OfficialContent.NeoForgeVersion;
        const string tools = "net.neoforged.installertools:installertools:2.1.2", cliUtils = "net.neoforged.installertools:cli-utils:2.1.2";
        const string fml = "net.neoforged.fancymodloader:loader:4.0.24";
        var patched = $"net.neoforged:minecraft-client-patched:{neo}";
        var shipped = new[] { cliUtils, fml }.ToDictionary(n => n, n => Jar(null, ("stand-in.txt", Utf8(n + "\n"))));
        var processor = Jar(ProcessorMainClass, [.. classes.Where(c => c.Key.StartsWith("net/neoforged/")).Select(c => (c.Key, c.Value))]);
        var neoVersion = Json(new
        {
            id = $"neoforge-{neo}",
            inheritsFrom = mc,
            type = "release",
            mainClass = GameMainClass,
            arguments = new { game = new[] { "--fml.neoForgeVersion", neo, "--fml.mcVersion", mc, "--launchTarget", "forgeclient" }, jvm = new[] { "-DlibraryDirectory=${library_directory}" } },
            libraries = new[]
            {
                Lib($"net.neoforged:neoforge:{neo}:universal", NeoMaven),
                Lib(fml, NeoMaven, shipped[fml], shipped: true),
                // Produced by the processor: neither on the maven nor in the installer.
                new { name = patched, downloads = new { artifact = Art("", client, VersionResolver.MavenPath(patched)) } },
            },
        });
        var profile = Json(new
        {
            spec = 1,
            profile = "NeoForge",
            version = $"neoforge-{neo}",
            minecraft = mc,
            json = "/version.json",
            data = new Dictionary<string, object>
            {
                ["PATCHED"] = new { client = $"[{patched}]" },
                ["PATCHED_SHA"] = new { client = $"'{Sha1(client)}'" },
                ["BINPATCH"] = new { client = "/data/client.lzma" },
            },
            processors = new object[]
            {
                new
                {
                    sides = new[] { "client" }, jar = tools, classpath = new[] { cliUtils },
                    args = new[] { "--input", "{MINECRAFT_JAR}", "--patch", "{BINPATCH}", "--output", "{PATCHED}" },
                    outputs = new Dictionary<string, string> { ["{PATCHED}"] = "{PATCHED_SHA}" },
                },
                // Not for the client: its jar exists nowhere, so running it would fail the install.
                new { sides = new[] { "server" }, jar = "net.neoforged.installertools:server-only:2.1.2", classpath = Array.Empty<string>(), args = new[] { "--task", "SERVER_ONLY" } },
            },
            libraries = new[] { Lib(tools, NeoMaven, processor), Lib(cliUtils, NeoMaven, shipped[cliUtils], shipped: true) },
        });
        var installer = Jar(null,
        [
            ("install_profile.json", profile), ("version.json", neoVersion), ("data/client.lzma", Utf8("stand-in binary patches\n")),
            .. shipped.Select(s => ("maven/" + VersionResolver.MavenPath(s.Key), s.Value)),
        ]);
        var installerUrl = NeoForgeSources.InstallerUrl(neo);
        files[installerUrl] = installer;
        files[installerUrl + ".sha256"] = Utf8(Convert.ToHexStringLower(SHA256.HashData(installer)));
        return files;
    }

    static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, JsonOut);

    /// <summary>A jar (zip) with a manifest naming <paramref name="mainClass"/>, if any; fixed timestamps keep the
    /// bytes the same from run to run.</summary>
    internal static byte[] Jar(string? mainClass, params (string Name, byte[] Bytes)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var manifest = "Manifest-Version: 1.0\r\n" + (mainClass is null ? "" : $"Main-Class: {mainClass}\r\n") + "\r\n";
            foreach (var (name, bytes) in entries.Prepend(("META-INF/MANIFEST.MF", Utf8(manifest))))
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = ZipTime;
                using var s = entry.Open();
                s.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    /// <summary>Compiles stubs/StandIn/java/*.java with the machine's javac; class files by their path in a jar.</summary>
    static Dictionary<string, byte[]> CompileJava()
    {
        var output = Directory.CreateTempSubdirectory("velrivio-standin-javac-");
        try
        {
            var psi = new ProcessStartInfo("javac") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-d", output.FullName }.Concat(Directory.GetFiles(JavaSources(), "*.java")))
                psi.ArgumentList.Add(arg);
            using var javac = Start(psi);
            var errors = javac.StandardError.ReadToEndAsync();
            var text = javac.StandardOutput.ReadToEnd();
            javac.WaitForExit();
            if (javac.ExitCode != 0) throw new InvalidOperationException("javac failed: " + text + errors.Result);
            return Directory.GetFiles(output.FullName, "*.class", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(output.FullName, f).Replace('\\', '/'), File.ReadAllBytes);
        }
        finally { output.Delete(recursive: true); }
    }

    static Process Start(ProcessStartInfo psi)
    {
        try { return Process.Start(psi)!; }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException("The stand-in needs a JDK (javac and java on PATH)", e);
        }
    }

    /// <summary>stubs/StandIn/java, beside this source file, or found from the working directory up.</summary>
    static string JavaSources([CallerFilePath] string source = "")
    {
        var beside = Path.Combine(Path.GetDirectoryName(source) ?? "", "java");
        if (Directory.Exists(beside)) return beside;
        for (var dir = new DirectoryInfo(Environment.CurrentDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "StandIn", "java")))
                return Path.Combine(dir.FullName, "stubs", "StandIn", "java");
        throw new DirectoryNotFoundException("stubs/StandIn/java not found");
    }

    /// <summary>The machine's java on PATH, links resolved, for the runtime script to run.</summary>
    static string MachineJava()
    {
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, OperatingSystem.IsWindows() ? "java.exe" : "java")).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("The stand-in needs a JDK (javac and java on PATH)");
        return File.ResolveLinkTarget(found, returnFinalTarget: true)?.FullName ?? found;
    }
}
