using System.Diagnostics;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Library;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

public sealed class InstallTests : IClassFixture<StandInFixture>, IDisposable
{
    const string Mc = OfficialContent.MinecraftVersion;
    readonly string _root = Directory.CreateTempSubdirectory("vv-install-").FullName;
    readonly StandInFixture _fx;
    readonly HttpClient _http;
    readonly MinecraftInstaller _installer;

    public InstallTests(StandInFixture fx)
    {
        _fx = fx;
        _http = new HttpClient(new OfficialHostRouter(_fx.Server.BaseUri));
        _installer = new MinecraftInstaller(_http, new DownloadManager(_http), PlatformInfo.Current);
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Vanilla_fabric_and_neoforge_install_from_the_official_hosts_and_a_second_install_fetches_nothing()
    {
        LoaderSpec[] specs =
        [
            new(Mc, "vanilla", null, null),
            new(Mc, "fabric", OfficialContent.FabricLoaderVersion, null),
            new(Mc, "neoforge", OfficialContent.NeoForgeVersion, null),
        ];
        var results = new List<InstallResult>();
        foreach (var spec in specs)
            results.Add(await _installer.InstallAsync(spec, _root));
        var (vanilla, fabric, neo) = (results[0], results[1], results[2]);

        Assert.Equal([Mc, $"fabric-loader-{OfficialContent.FabricLoaderVersion}-{Mc}", $"neoforge-{OfficialContent.NeoForgeVersion}"],
            results.Select(r => r.Version.Id));
        foreach (var r in results)
        {
            Assert.All(r.Classpath, jar => Assert.True(File.Exists(jar), jar));
            Assert.Equal(Path.Combine(_root, "versions", Mc, Mc + ".jar"), r.ClientJar);
            Assert.NotEmpty(Directory.GetFiles(r.NativesDir));
            Assert.True(File.Exists(Path.Combine(r.AssetsDir, "indexes", "17.json")));
        }
        Assert.Equal(vanilla.ClientJar, vanilla.Classpath[^1]);
        // Fabric's intermediary has no sha1 in the profile: its hash came from the maven's .sha1 file.
        Assert.Contains(fabric.Classpath, jar => jar.EndsWith($"intermediary-{Mc}.jar"));
        // The processor's output and the launch jar copied for NeoForge.
        Assert.Contains(neo.Classpath, jar => jar.EndsWith($"minecraft-client-patched-{OfficialContent.NeoForgeVersion}.jar"));
        Assert.Equal(Path.Combine(_root, "versions", neo.Version.Id, neo.Version.Id + ".jar"), neo.Classpath[^1]);

        // The downloaded runtime runs the installed game with these launch inputs.
        var gameDir = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        var command = ArgumentBuilder.Build(neo.Version, neo.JavaPath, new LaunchContext
        {
            PlayerName = "Steve", PlayerUuid = "0123456789abcdef0123456789abcdef", AccessToken = "token",
            GameDirectory = gameDir, AssetsRoot = neo.AssetsDir, NativesDirectory = neo.NativesDir,
            LibraryDirectory = neo.LibrariesDir, ClasspathEntries = neo.Classpath, RamMb = 256,
        }, PlatformInfo.Current);
        var psi = new ProcessStartInfo(command.JavaPath) { WorkingDirectory = gameDir, RedirectStandardOutput = true };
        foreach (var arg in command.Arguments) psi.ArgumentList.Add(arg);
        using (var game = Process.Start(psi)!)
        {
            await game.StandardOutput.ReadToEndAsync();
            await game.WaitForExitAsync();
            Assert.Equal(0, game.ExitCode);
        }
        var log = await File.ReadAllTextAsync(Path.Combine(gameDir, "logs", "latest.log"));
        Assert.Contains("arg: Steve", log);
        Assert.Contains("arg: --fml.neoForgeVersion", log);

        using var again = DownloadSession.Begin("second install");
        foreach (var spec in specs)
            await _installer.InstallAsync(spec, _root);
        Assert.Equal(0, again.BytesTransferred);
        Assert.Empty(again.Hosts);
    }

    [Fact]
    public async Task An_unofficial_url_in_the_official_data_is_refused_and_never_requested()
    {
        var requested = new List<string>();
        using var http = new HttpClient(new MirrorInManifest(requested, new OfficialHostRouter(_fx.Server.BaseUri)));
        var installer = new MinecraftInstaller(http, new DownloadManager(http), PlatformInfo.Current);

        var ex = await Assert.ThrowsAsync<UnofficialSourceException>(
            () => installer.InstallAsync(new LoaderSpec(Mc, "vanilla", null, null), _root));
        Assert.Contains("mirror.example", ex.Message);
        Assert.DoesNotContain(requested, url => url.Contains("mirror.example"));
    }

    [Fact]
    public async Task The_first_run_estimate_is_what_the_install_downloads_and_nothing_after_it()
    {
        var estimator = new FirstRunSizeEstimator(new MinecraftSizeEstimator(_installer, () => _root));
        var request = new FirstRunSizeRequest(Mc, "vanilla");
        var before = await estimator.EstimateAsync(request);
        long downloaded;
        using (var session = DownloadSession.Begin("first run"))
        {
            await _installer.InstallAsync(new LoaderSpec(Mc, "vanilla", null, null), _root);
            downloaded = session.BytesTransferred;
        }
        var after = await estimator.EstimateAsync(request);

        Assert.True(before is { Client: > 0, Java: > 0, Libraries: > 0, Assets: > 0, Files: > 0 });
        Assert.Equal(downloaded, before.DownloadBytes);
        Assert.Equal((0L, 0), (after.DownloadBytes, after.Files));
    }

    /// <summary>Points the version manifest's entries at another host, as a tampered or mirrored manifest would.</summary>
    sealed class MirrorInManifest(List<string> requested, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            requested.Add(request.RequestUri!.AbsoluteUri);
            var response = await base.SendAsync(request, ct);
            if (request.RequestUri.AbsolutePath.EndsWith("/version_manifest_v2.json"))
                response.Content = new StringContent((await response.Content.ReadAsStringAsync(ct))
                    .Replace("https://piston-meta.mojang.com/", "https://mirror.example/"));
            return response;
        }
    }
}
