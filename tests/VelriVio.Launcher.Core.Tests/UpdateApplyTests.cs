/*
 * Tests the self-update path: staging a build, swapping it into the install folder, and confirming
 * it or rolling it back by health. It also covers helper argument parsing, the macOS install
 * classification with its routes and banners, and the shell script that swaps an app bundle. The
 * nested Launcher class takes the place of real processes; it reports the version.txt of the
 * folder it is started in. Each test sends the launcher log to its own temp folder and restores
 * the earlier log folder in Dispose. Because the log setting is process-wide, the class shares the
 * non-parallel collection.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Update;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>U3 and U4: the helper swaps a staged build in and rolls back one that does not start healthy; the apply
/// policy and the macOS bundle-swap script.</summary>
[Collection("t2 process-wide state")]
public sealed class UpdateApplyTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("vv-apply-").FullName;
    /// <summary>
    /// The previous log folder is read before the constructor reconfigures it, so Dispose can
    /// restore it.
    /// </summary>
    readonly string _log = LauncherLog.Directory;
    readonly string _root, _install;
    static readonly string Exe = UpdateSwap.MainExeName();

    public UpdateApplyTests()
    {
        LauncherLog.Configure(Path.Combine(_dir, "logs"));
        _root = Path.Combine(_dir, "updates");
        _install = Path.Combine(_dir, "install");
        // The install starts as an old launcher at 1.0.0, the state each rollback assertion
        // compares against.
        Write(_install, Exe, "old launcher");
        Write(_install, "version.txt", "1.0.0");
    }

    public void Dispose()
    {
        LauncherLog.Configure(_log);
        Directory.Delete(_dir, true);
    }

    static void Write(string dir, string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
        File.WriteAllText(Path.Combine(dir, rel), text);
    }

    string Read(string rel) => File.ReadAllText(Path.Combine(_install, rel));

    /// <summary>Stages 1.1.0 (a new launcher, its version file and a file the old build did not have).</summary>
    void Stage()
    {
        var staged = Path.Combine(_root, "1.1.0");
        Write(staged, Exe, "new launcher");
        Write(staged, "version.txt", "1.1.0");
        Write(staged, "lib/extra.dll", "new only");
        // The staged executable's content is captured here: overwriting it afterwards makes Apply
        // reject the stage.
        UpdateSwap.Stage(_root, "1.1.0", staged, Exe);
    }

    /// <summary>The launcher's process seam: a started launcher reads its version file and, when it starts well,
    /// confirms itself with MarkHealthy as the real one does once its window is up; otherwise it exits.</summary>
    sealed class Launcher(string root, bool startsHealthy, bool exits = true) : IHelperProcesses, IWatchedProcess
    {
        /// <summary>
        /// Started records the version.txt text of each start, in order, so a test can see which
        /// build ran.
        /// </summary>
        public List<string> Started { get; } = [];
        public bool HasExited { get; private set; }
        public int? ExitCode => HasExited ? 1 : null;
        /// <summary>
        /// Reporting the parent as already gone lets the helper go ahead without waiting.
        /// </summary>
        public bool WaitForExit(int pid, TimeSpan timeout) => true;

        public IWatchedProcess Start(string exe, IReadOnlyList<string> args, string workingDirectory)
        {
            // The version comes from the working folder, so whichever files sit in the install at
            // start time decide what counts as running.
            var version = File.ReadAllText(Path.Combine(workingDirectory, "version.txt"));
            Started.Add(version);
            // A healthy start writes the health mark at once. Otherwise, with exits false the
            // process stays up but never confirms.
            if (startsHealthy) UpdateHealth.MarkHealthy(root, version);
            else HasExited = exits;
            return this;
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RunApply_swaps_the_staged_build_in_and_rolls_back_one_that_exits_before_it_is_healthy(bool healthy)
    {
        Stage();
        var launcher = new Launcher(_root, healthy);
        var outcome = UpdateHandover.RunApply(_root, _install, "1.0.0", 4242, launcher,
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(10));
        // In both branches the pending stage is gone after the run.
        Assert.Null(UpdateSwap.Read(_root));
        if (healthy)
        {
            Assert.Equal(HelperOutcome.Healthy, outcome);
            Assert.Equal(["1.1.0"], launcher.Started);
            Assert.Equal(("new launcher", "new only"), (Read(Exe), Read("lib/extra.dll")));
            Assert.Equal("1.1.0", File.ReadAllText(UpdateHealth.OkPath(_root)));
            UpdateSwap.CleanupOld(_install);
            // Three files remain (launcher, version.txt, lib/extra.dll) once CleanupOld removes
            // the swap's backups.
            Assert.Equal(3, Directory.GetFiles(_install, "*", SearchOption.AllDirectories).Length); // backups gone
        }
        else
        {
            Assert.Equal(HelperOutcome.RolledBack, outcome);
            // After restoring 1.0.0 the helper starts it again, so two starts are recorded.
            Assert.Equal(["1.1.0", "1.0.0"], launcher.Started); // the restored build is started again
            Assert.Equal(("old launcher", "1.0.0"), (Read(Exe), Read("version.txt")));
            // Rollback also removes files only the new build had.
            Assert.False(File.Exists(Path.Combine(_install, "lib/extra.dll")));
            // The failed version is blocked from being applied again. Its note can be read once,
            // and the health marker is cleared.
            Assert.True(UpdateHealth.IsBlocked(_root, "1.1.0"));
            Assert.Equal("1.1.0", UpdateHealth.ConsumeRollbackNote(_root));
            Assert.Null(UpdateHealth.Read(_root));
        }
    }

    [Fact]
    public void A_build_still_starting_is_rolled_back_after_too_many_unconfirmed_starts()
    {
        Stage();
        var launcher = new Launcher(_root, startsHealthy: false, exits: false);
        // With a zero span and a process that neither exits nor confirms, the helper returns
        // StillStarting and leaves the new build in place.
        Assert.Equal(HelperOutcome.StillStarting, UpdateHandover.RunApply(_root, _install, "1.0.0", 4242, launcher,
            TimeSpan.Zero, TimeSpan.FromMilliseconds(1)));

        // Each of the first MaxUnconfirmedStarts starts is Unconfirmed. The next is RollBack, with
        // Starts one past the limit: with a limit of 3, the fourth start.
        for (var i = 1; i <= UpdateHealth.MaxUnconfirmedStarts; i++)
            Assert.Equal(StartupHealth.Unconfirmed, UpdateHealth.OnStart(_root, "1.1.0", out _));
        Assert.Equal(StartupHealth.RollBack, UpdateHealth.OnStart(_root, "1.1.0", out var marker));
        Assert.Equal(UpdateHealth.MaxUnconfirmedStarts + 1, marker.Starts);

        // RunRollback restores the old files and blocks 1.1.0 without a new stage.
        Assert.Equal(HelperOutcome.RolledBack, UpdateHandover.RunRollback(_root, _install, "1.1.0", 4242, launcher));
        Assert.Equal(("old launcher", "1.0.0"), (Read(Exe), Read("version.txt")));
        Assert.True(UpdateHealth.IsBlocked(_root, "1.1.0"));
        // After the rollback no marker remains, so starting 1.0.0 finds none.
        Assert.Equal(StartupHealth.NoMarker, UpdateHealth.OnStart(_root, "1.0.0", out _));
        UpdateHealth.Begin(_root, "1.2.0", "1.0.0");
        // A marker for 1.2.0 met by a running 1.0.0 counts as Stale and is deleted.
        Assert.Equal(StartupHealth.Stale, UpdateHealth.OnStart(_root, "1.0.0", out _)); // another version's marker goes
        Assert.Null(UpdateHealth.Read(_root));
    }

    [Fact]
    public void Apply_rejects_a_tampered_stage_naming_its_version_and_leaves_the_install_alone()
    {
        Stage();
        // Changing the staged executable after Stage is detected.
        File.WriteAllText(Path.Combine(_root, "1.1.0", Exe), "tampered");
        var result = UpdateSwap.Apply(_root, _install, "1.0.0");
        Assert.Equal((SwapStatus.Rejected, "1.1.0"), (result.Status, result.Version));
        Assert.Equal("old launcher", Read(Exe));
        // The rejected stage is dropped, so a second Apply finds nothing pending.
        Assert.Equal(SwapStatus.NothingPending, UpdateSwap.Apply(_root, _install, "1.0.0").Status);
    }

    [Fact]
    public void HelperArgs_round_trip_and_refuse_anything_else()
    {
        foreach (var mode in new[] { HelperMode.Apply, HelperMode.Rollback })
        {
            var args = new HelperArgs(mode, _install, 4242);
            // Both modes survive ToArgs followed by TryParse unchanged.
            Assert.Equal(args, HelperArgs.TryParse(args.ToArgs()));
        }
        // Refused inputs: no helper flag, a relative install folder, a signed pid, pid 0, an
        // unknown mode, and options in the other order.
        string[][] refused =
        [
            ["--some-launch-arg"],
            [HelperArgs.Flag, "apply", "--install-dir", "relative/dir", "--parent-pid", "1"],
            [HelperArgs.Flag, "apply", "--install-dir", _install, "--parent-pid", "+12"],
            [HelperArgs.Flag, "apply", "--install-dir", _install, "--parent-pid", "0"],
            [HelperArgs.Flag, "update", "--install-dir", _install, "--parent-pid", "12"],
            [HelperArgs.Flag, "apply", "--parent-pid", "12", "--install-dir", _install],
        ];
        Assert.All(refused, a => Assert.Null(HelperArgs.TryParse(a)));
    }

    [Theory]
    [InlineData("/Applications/VelriVio.app", true, false, false, MacInstallKind.Writable, ApplyRoute.Unprivileged, UpdateBanner.Ready)]
    [InlineData("/Users/a/Downloads/VelriVio.app", true, false, false, MacInstallKind.Downloads, ApplyRoute.Unprivileged, UpdateBanner.MoveSuggested)]
    [InlineData("/private/var/folders/x/AppTranslocation/1/d/VelriVio.app", true, false, false, MacInstallKind.Translocated, ApplyRoute.MoveFirst, UpdateBanner.MoveRequired)]
    [InlineData("/Volumes/VelriVio/VelriVio.app", true, true, false, MacInstallKind.ReadOnlyVolume, ApplyRoute.MoveFirst, UpdateBanner.MoveRequired)]
    [InlineData("/Volumes/Ext/VelriVio.app", false, false, true, MacInstallKind.VolumeAccessDenied, ApplyRoute.Unprivileged, UpdateBanner.Ready)]
    [InlineData("/Applications/VelriVio.app", false, false, false, MacInstallKind.ParentNotWritable, ApplyRoute.AdminDialog, UpdateBanner.MoveRequired)]
    public void SelfApplyPolicy_routes_and_banners_each_mac_install_kind(string bundle, bool writable, bool readOnly,
        bool denied, MacInstallKind kind, ApplyRoute route, UpdateBanner banner)
    {
        // Classification uses the bundle path, writability, read-only state, home folder and
        // access denial. Under /Users/a/Downloads it gives Downloads, under AppTranslocation
        // Translocated, and a non-writable /Applications bundle gives ParentNotWritable.
        Assert.Equal(kind, SelfApplyPolicy.ClassifyMac(bundle, writable, readOnly, "/Users/a", denied));
        Assert.Equal(route, SelfApplyPolicy.MacRoute(kind, unprivilegedSwapFailed: false));
        // Downloads shows its move suggestion until an update is staged; the others show what a staged update gets.
        Assert.Equal(banner, SelfApplyPolicy.SelectBanner(true, kind != MacInstallKind.Downloads, true, 0, kind, false, false));
        // A move is offered for every kind that must move, and for Downloads as well.
        Assert.Equal(SelfApplyPolicy.MustMove(kind) || kind == MacInstallKind.Downloads, SelfApplyPolicy.OffersMove(kind));
    }

    [Fact]
    public async Task SelfApplyPolicy_other_routes_and_banners_and_the_write_probe()
    {
        // A writable bundle whose unprivileged swap failed falls back to asking for admin rights.
        Assert.Equal(ApplyRoute.AdminOnFailure, SelfApplyPolicy.MacRoute(MacInstallKind.Writable, true));
        Assert.Equal(ApplyRoute.NotPossible, SelfApplyPolicy.PortableRoute(false, true, true));
        Assert.Equal(ApplyRoute.Elevate, SelfApplyPolicy.PortableRoute(true, false, true));
        Assert.Equal(ApplyRoute.NotPossible, SelfApplyPolicy.PortableRoute(true, false, false));
        Assert.Equal(UpdateBanner.AdminDeclined, SelfApplyPolicy.SelectBanner(true, true, true, 0, MacInstallKind.Translocated, true, false));
        Assert.Equal(UpdateBanner.VolumePending, SelfApplyPolicy.SelectBanner(true, false, true, 0, null, false, false, locationPending: true));
        Assert.Equal(UpdateBanner.Manual, SelfApplyPolicy.SelectBanner(true, false, true, SelfApplyPolicy.MaxStageAttempts, null, false, false));
        Assert.Equal(UpdateBanner.Manual, SelfApplyPolicy.SelectBanner(true, false, false, 0, null, false, false));
        Assert.Equal(UpdateBanner.RolledBack, SelfApplyPolicy.SelectBanner(false, false, true, 0, null, false, true));
        Assert.True(CodesignInfo.HasTeamId("Identifier=x\r\nTeamIdentifier=AB\r\n", "AB"));
        // The team id must match the whole value after TeamIdentifier=; "ABC" does not match "AB",
        // and CRLF line ends are handled.
        Assert.False(CodesignInfo.HasTeamId("TeamIdentifier=ABC\n", "AB"));

        // The probe runs off the UI thread with a timeout, as the launcher runs it on a slow volume.
        var (done, writable) = await OffThread.WaitAsync(OffThread.Start(() => SelfApplyPolicy.ProbeWritable(_install, out _, out _), "probe"), TimeSpan.FromSeconds(10));
        Assert.True(done && writable);
        // A missing folder gives false and an error containing "does not exist".
        Assert.False(SelfApplyPolicy.ProbeWritable(Path.Combine(_dir, "missing"), out var error, out _));
        Assert.Contains("does not exist", error);
        var hang = new ManualResetEventSlim();
        // The worker blocks for up to 5 seconds, so a 50 ms wait reports it unfinished. Set then
        // frees the worker so it does not outlive the test.
        Assert.False((await OffThread.WaitAsync(OffThread.Start(() => hang.Wait(5000), "hang"), TimeSpan.FromMilliseconds(50))).Completed);
        hang.Set();
    }

    /// <summary>
    /// CallerFilePath is this source file's path at build time, so the tools resolve the same way
    /// whatever the working folder.
    /// </summary>
    static string Tool(string name, [CallerFilePath] string self = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", "stubs", "mac-tools", name));

    /// <summary>The bundle-swap script under /bin/sh with the stand-in macOS tools: a new bundle that keeps running
    /// stays in; one that never appears is swapped back; one signed by another team is never moved in.</summary>
    [Theory]
    [InlineData("TEAM1", "/usr/bin/true", 0, "new", null, null)]
    [InlineData("TEAM1", "/usr/bin/false", 2, "old", "1.0.0", null)]
    [InlineData("OTHER", "/usr/bin/true", 1, "old", null, "verify")]
    public void MacBundleSwap_script_swaps_and_restores_a_bundle(string team, string pgrep, int exit, string running,
        string? rollbackNote, string? failNote)
    {
        // The script needs /bin/sh, so the test does nothing on Windows.
        if (OperatingSystem.IsWindows()) return;
        // Builds a minimal bundle whose executable text tells old from new, signed as TEAM1.
        string Bundle(string dir, string exe)
        {
            var app = Path.Combine(_dir, dir, "VelriVio.app");
            Write(app, "Contents/MacOS/VelriVio.Launcher", exe);
            Write(app, "Contents/_CodeSignature/TeamIdentifier", "TEAM1");
            return app;
        }
        var installed = Bundle("Applications", "old");
        var staged = Bundle("staged", "new");
        string note = Path.Combine(_dir, "rolled-back"), fail = Path.Combine(_dir, "swap-failed"), opened = Path.Combine(_dir, "open.log");
        int Run(IReadOnlyList<string> args)
        {
            // The open tool records each path it opens in open.log, read at the end.
            var psi = new ProcessStartInfo("/bin/sh") { Environment = { ["STANDIN_OPEN_LOG"] = opened } };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var sh = Process.Start(psi)!;
            // A 30-second cap keeps a stuck script from hanging the test run.
            Assert.True(sh.WaitForExit(30_000));
            return sh.ExitCode;
        }
        string? Text(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        // Case 1: TEAM1 with pgrep true exits 0 and keeps the new bundle. Case 2: pgrep false
        // means the new launcher is never seen, so the script swaps back, exits 2 and notes 1.0.0.
        // Case 3: a bundle from team OTHER fails verification, exits 1 and writes "verify" without
        // moving it in.
        Assert.Equal(exit, Run(MacBundleSwap.Arguments(installed, staged, team, Tool("ditto"), Tool("codesign"), Tool("spctl"),
            Tool("open"), 0, Path.Combine(_dir, "health-ok"), note, "1.0.0", pgrep, 1, 0, fail)));
        Assert.Equal(running, File.ReadAllText(Path.Combine(installed, "Contents/MacOS/VelriVio.Launcher")));
        Assert.Equal((rollbackNote, failNote), (Text(note), Text(fail)));
        // In every case the installed bundle is the last thing opened.
        Assert.Equal(installed, File.ReadAllLines(opened)[^1]);
        // No temporary new or bad bundle is left beside the installed one.
        Assert.False(Directory.Exists(installed + MacBundleSwap.NewSuffix) || Directory.Exists(installed + MacBundleSwap.BadSuffix));
        if (exit != 0) return;

        // The kept .uc-old copy lets the restore script bring the previous bundle back later.
        Assert.Equal(0, Run(MacBundleSwap.RestoreArguments(installed, note, "1.1.0", Tool("open"), 0)));
        // The restore script brings the old bundle back and writes 1.1.0 to the note.
        Assert.Equal("old", File.ReadAllText(Path.Combine(installed, "Contents/MacOS/VelriVio.Launcher")));
        Assert.Equal("1.1.0", Text(note));
    }
}
