using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Integrity;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.Launcher.Core.Settings;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>Jobs P1-P3 against the stand-in, with the launcher's objects built as the launcher builds them. Each test
/// has its own stand-in: the tests change its worlds, owners and links.</summary>
public sealed class PlayTests : IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("vv-play-").FullName;
    readonly StandInFixture _f = new();
    /// <summary>
    /// Set in InitializeAsync, after the fixture has started its server.
    /// </summary>
    StandInServer _s = null!;
    HttpClient _http = null!;
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    static readonly IProgress<PlayProgress> NoProgress = new Progress<PlayProgress>();

    public async Task InitializeAsync()
    {
        await _f.InitializeAsync();
        _s = _f.Server;
        _http = new HttpClient(new OfficialHostRouter(_s.BaseUri));
    }

    public async Task DisposeAsync()
    {
        // The client is disposed before the fixture stops its server, and the temp folder is
        // removed last.
        _http.Dispose();
        await _f.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    sealed record Launcher(BackendClient Backend, MicrosoftAuthService Microsoft, PlayOrchestrator Play, string Install);

    /// <summary>The launcher signed in to the backend as <paramref name="login"/>, with no Microsoft sign-in yet.</summary>
    async Task<Launcher> LauncherAsync(string login)
    {
        var secrets = new TestSecrets();
        // Every launcher built in one test shares the same InstallPath under _dir, so one Install
        // path covers them all.
        var settings = new LauncherSettings { BackendUrl = _s.BackendUrl.ToString(), InstallPath = Path.Combine(_dir, "game"), RamMb = 512 };
        // The same secrets store holds the backend sign-in and, later, the Microsoft session.
        var backend = await _f.SignedIn(login, secrets);
        // A 20 ms poll delay keeps device-code polling fast.
        var ms = new MicrosoftAuthService(_http, secrets, _s.Microsoft.Endpoints, delay: (_, ct) => Task.Delay(20, ct));
        var downloads = new DownloadManager(_http);
        var play = new PlayOrchestrator(backend, ManifestVerifier.FromBase64(StandInKey.PinnedKeys),
            new MinecraftInstaller(_http, downloads, PlatformInfo.Current), downloads, ms, settings, PlatformInfo.Current);
        return new Launcher(backend, ms, play, settings.InstallPath);
    }

    /// <summary>The player confirms the device code on the verification page, signed in there as <paramref name="account"/>.</summary>
    Func<DeviceCode, Task> Confirm(string account) => async code =>
        (await _http.GetAsync($"{code.VerificationUri}?code={code.UserCode}&account={account}")).EnsureSuccessStatusCode();

    /// <summary>
    /// Reads the world row as the launcher sees it. Tests keep this row stale on purpose.
    /// </summary>
    async Task<ServerInfo> WorldAsync(Launcher l, string slug) => (await l.Backend.ListServersAsync()).Single(w => w.Slug == slug);

    /// <summary>
    /// The server-side world, which tests change under the launcher.
    /// </summary>
    World StandInWorld(string slug) => _s.Backend.Worlds.Single(w => w.Slug == slug);

    [Fact]
    public async Task P1_plays_the_neoforge_world_then_its_replaced_build_and_stops_for_maintenance()
    {
        _s.Microsoft.MarkOwner("steve");
        var l = await LauncherAsync("alice");
        var neo = await WorldAsync(l, "neoforge");

        using (var game = await l.Play.PlayAsync(neo, Confirm("steve"), NoProgress, default))
        {
            var exit = new TaskCompletionSource<int?>();
            // The exit code is reported through GameExitWatch, with a one-minute limit so a hung
            // game fails the test.
            GameExitWatch.Watch(game, code => exit.TrySetResult(code));
            Assert.Equal(0, await exit.Task.WaitAsync(TimeSpan.FromMinutes(1)));
            await game.WaitForExitAsync(); // the game's last output lines reach the log after Exited
        }
        var session = l.Play.LastSession!;
        Assert.Equal(("srv-neoforge", "neoforge-1"), (session.ServerId, session.BuildId));
        // The log records the game's arguments and classpath, so the profile name, game folder and
        // early-window jar can be checked from it.
        var log = File.ReadAllText(Path.Combine(session.GameDirectory, "launcher-game.log"));
        Assert.Contains("arg: Steve_VV\n", log);
        Assert.Contains("arg: " + session.GameDirectory + "\n", log);
        Assert.Matches("classpath: .*/" + EarlyWindow.FileName(BuildsApi.JarVersion) + "\n", log);
        var auth = Assert.Single(_s.Builds.Authorizations);
        // One authorization was recorded, with ownership verified because steve was marked owner.
        Assert.Equal(("srv-neoforge", "neoforge-1", true), (auth.ServerId, auth.BuildId, auth.AccountOwnershipVerified));

        // The world moved on to another build: the stale row still plays, the new build.
        var refreshed = new List<ServerInfo>();
        l.Play.ServerRefreshed = refreshed.Add;
        StandInWorld("neoforge").CurrentBuildId = "neoforge-2";
        // Passing null for the confirm callback works because the Microsoft session stored by the
        // first run is reused.
        using (var game = await l.Play.PlayAsync(neo, null, NoProgress, default))
            await game.WaitForExitAsync();
        // The stale row held neoforge-1. PlayAsync re-reads it, reports the fresh row through
        // ServerRefreshed and plays neoforge-2.
        Assert.Equal("neoforge-2", Assert.Single(refreshed).CurrentBuildId);
        Assert.Equal("neoforge-2", l.Play.LastSession!.BuildId);
        Assert.Equal(2, _s.Builds.Authorizations.Count);

        // A world that went into maintenance with a new build is refused once its fresh row is read.
        var vanilla = await WorldAsync(l, "vanilla");
        StandInWorld("vanilla").CurrentBuildId = "vanilla-2";
        StandInWorld("vanilla").Maintenance = true;
        await Assert.ThrowsAsync<ServerMaintenanceException>(() => l.Play.PlayAsync(vanilla, null, NoProgress, default));
        // The refusal comes before any download: no instance folder for vanilla-2 and no new
        // authorization.
        Assert.False(Directory.Exists(Path.Combine(l.Install, "instances", "vanilla-2")));
        Assert.Equal(2, _s.Builds.Authorizations.Count);
    }

    [Fact]
    public async Task P1_the_game_log_keeps_every_line_a_short_lived_game_prints()
    {
        // The shell prints 3000 lines to stdout and then 3000 to stderr before exiting at once, so
        // both streams must be drained in full into the log.
        using var game = GameLauncher.Start(new LaunchCommand("sh", ["-c", "seq 3000; seq 3000 >&2"], _dir));
        await game.WaitForExitAsync();
        Assert.Equal(6000, File.ReadAllLines(Path.Combine(_dir, "launcher-game.log")).Length);
    }

    [Fact]
    public async Task P1_stops_before_any_download_for_a_profile_without_the_game_or_linked_to_another_account()
    {
        var l = await LauncherAsync("alice");
        var fabric = await WorldAsync(l, "fabric");
        // Steve is not yet marked owner here, so the licence check refuses the sign-in.
        await Assert.ThrowsAsync<MinecraftNotOwnedException>(() => l.Play.PlayAsync(fabric, Confirm("steve"), NoProgress, default));

        // Alex_VV owns the game but is bob's profile: the link step refuses it for alice.
        _s.Microsoft.MarkOwner("alex");
        // A fresh launcher has fresh secrets, so the device-code sign-in runs again as alex.
        var other = await LauncherAsync("alice");
        await Assert.ThrowsAsync<MinecraftLinkMismatchException>(() => other.Play.PlayAsync(fabric, Confirm("alex"), NoProgress, default));
        Assert.False(_s.Backend.Links.ContainsKey("acc-alice"));
        Assert.Empty(_s.Builds.Authorizations);
        // Nothing was linked, authorized or installed. l.Install is the install path both
        // launchers share.
        Assert.False(Directory.Exists(Path.Combine(l.Install, "instances")));

        // A profile proven by its token but without the game is linked unverified.
        var steve = MicrosoftServices.Accounts.Single(a => a.Login == "steve");
        var proven = new MinecraftSession(steve.ProfileName!, steve.ProfileUuid!, _s.Microsoft.IssueMinecraftToken("steve"), DateTimeOffset.UtcNow.AddHours(1));
        // The refresher returns null and is never needed. Because steve is not marked owner in
        // this test, the link is created with ownership unverified.
        var settled = await new MinecraftLinkStep(l.Backend, _ => Task.FromResult<MinecraftSession?>(null)).SettleAsync(await l.Backend.GetMeAsync(), proven, default);
        Assert.Equal((steve.ProfileName, false), (settled.Link.Name, settled.Link.OwnershipVerified));
    }

    /// <summary>Signs in with Microsoft as the launcher's sign-in button does (the sign-in stays stored), then prepares
    /// the Fabric world.</summary>
    async Task<(Launcher, ServerInfo, PlayOrchestrator.PreparedBuild)> PreparedFabricAsync()
    {
        _s.Microsoft.MarkOwner("steve");
        var l = await LauncherAsync("alice");
        var fabric = await WorldAsync(l, "fabric");
        var code = await l.Microsoft.StartDeviceCodeAsync();
        await Confirm("steve")(code);
        // Completing the device code stores the session in the launcher's secrets, which
        // PrepareAsync relies on.
        await l.Microsoft.CompleteDeviceCodeAsync(code);
        return (l, fabric, await l.Play.PrepareAsync(fabric, NoProgress, default));
    }

    [Fact]
    public async Task P2_prepare_downloads_and_verifies_without_an_authorization_and_needs_a_stored_sign_in()
    {
        var signedOut = await LauncherAsync("alice");
        // Without a stored Microsoft sign-in, PrepareAsync refuses instead of starting a
        // device-code flow.
        await Assert.ThrowsAsync<MicrosoftSignInRequiredException>(async () =>
            await signedOut.Play.PrepareAsync(await WorldAsync(signedOut, "fabric"), NoProgress, default));

        var (_, _, prepared) = await PreparedFabricAsync();
        Assert.Equal("fabric-1", prepared.BuildId);
        // Only the client files from the Fabric manifest are placed, and a scan of them finds
        // nothing.
        Assert.Equal(["mods/velrivio-client.jar", "config/velrivio-client.toml"], prepared.ClientFiles.Select(f => f.Path));
        Assert.Empty(await InstanceVerifier.ScanAsync(prepared.ClientFiles, prepared.GameDirectory));
        Assert.False(File.Exists(Path.Combine(prepared.GameDirectory, "mods", "velrivio-server.jar")));
        Assert.True(File.Exists(prepared.Install.ClientJar));
        // Preparing downloads and installs but asks the server for no authorization.
        Assert.Empty(_s.Builds.Authorizations);
    }

    [Fact]
    public async Task P3_verify_reports_changed_removed_and_unknown_files_and_the_unknown_one_is_quarantined()
    {
        var (l, fabric, prepared) = await PreparedFabricAsync();
        var dir = prepared.GameDirectory;
        var clean = await l.Play.VerifyAsync(fabric, default);
        // A clean instance reports Ok with both client files checked.
        Assert.Equal((true, 2), (clean.Ok, clean.Checked));

        File.AppendAllText(Path.Combine(dir, "config", "velrivio-client.toml"), "cheats = true\n");
        File.Delete(Path.Combine(dir, "mods", "velrivio-client.jar"));
        File.WriteAllBytes(Path.Combine(dir, "mods", "xray.jar"), [0x50, 0x4B]);
        var report = await l.Play.VerifyAsync(fabric, default);
        // Manifest files are reported in manifest order, missing before modified, and the unknown
        // file comes after them.
        Assert.Equal([("mods/velrivio-client.jar", TamperKind.Missing), ("config/velrivio-client.toml", TamperKind.Modified),
            ("mods/xray.jar", TamperKind.Unknown)], report.Findings.Select(f => (f.Path, f.Kind)));

        var refused = await Assert.ThrowsAsync<TamperException>(() => InstanceVerifier.EnsureCleanAsync(prepared.ClientFiles, dir));
        Assert.Equal(report.Findings, refused.Findings);
        // The unknown file is moved under the returned folder at the same relative path with its
        // bytes unchanged.
        var quarantine = InstanceVerifier.QuarantineUnknown(refused.Findings, dir);
        Assert.False(File.Exists(Path.Combine(dir, "mods", "xray.jar")));
        Assert.Equal([0x50, 0x4B], File.ReadAllBytes(Path.Combine(quarantine, "mods", "xray.jar")));
        // Quarantine does not repair manifest files, and the moved copy is not reported as
        // unknown, so two findings remain.
        Assert.Equal(2, (await l.Play.VerifyAsync(fabric, default)).Findings.Count);
    }
}
