/*
 * Turns a server advertisement into a running Minecraft process. PlayAsync loads and verifies the
 * signed build manifest, swapping in the server's current build when the advertised one is gone
 * (404/410). It then confirms the Microsoft license and settles the account link with the backend.
 * Next it downloads and verifies the files through the private PrepareAsync, re-checks the
 * session, requests a launch authorization and starts the game. The public PrepareAsync and
 * VerifyAsync reuse the manifest and preparation steps but never request an authorization or
 * launch. State shared across calls is the lazily built link step, LastSession, LastLinkNotice and
 * the caller-set GameWindow.
 */
using System.Text.Json;
using VelriVio.Launcher.Core.Analytics;
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Integrity;
using VelriVio.Launcher.Core.Library;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Mods;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.Launcher.Core.Settings;
using VelriVio.Launcher.Core.Shaders;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// Orchestrates a build of Minecraft:
/// manifest -> license check -> loader+game install -> automatic client mods ->
/// assets/libraries -> authorized launch.
/// </summary>
public sealed class PlayOrchestrator
{
    /// <summary>
    /// Collaborators supplied once by the constructor; being readonly, none is replaced afterwards.
    /// </summary>
    private readonly BackendClient _backend;
    private readonly ManifestVerifier _verifier;
    private readonly MinecraftInstaller _installer;
    private readonly DownloadManager _downloads;
    private readonly MicrosoftAuthService _msAuth;
    private readonly LauncherSettings _settings;
    private readonly PlatformInfo _platform;

    public PlayOrchestrator(BackendClient backend, ManifestVerifier verifier, MinecraftInstaller installer, DownloadManager downloads, MicrosoftAuthService msAuth, LauncherSettings settings, PlatformInfo platform)
    {
        _backend = backend;
        _verifier = verifier;
        _installer = installer;
        _downloads = downloads;
        _msAuth = msAuth;
        _settings = settings;
        _platform = platform;
    }

    /// <summary>The most recent launch: used for the session report and the game log.</summary>
    public LaunchSession? LastSession { get; private set; }

    /// <summary>
    /// The game window size, or null to let the game keep its own.
    /// </summary>
    public (int Width, int Height)? GameWindow { get; set; }

    /// <summary>
    /// The notice returned by the account link step of the most recent launch, or null when none was returned.
    /// </summary>
    public BackendException? LastLinkNotice { get; private set; }

    /// <summary>
    /// Backing field for LinkStep: created on first use and then reused by every later launch of
    /// this instance.
    /// </summary>
    private MinecraftLinkStep? _linkStep;

    /// <summary>
    /// The link step's callback drops the Minecraft session held by the auth service and then tries
    /// a silent sign-in, returning that attempt's result, which may be null.
    /// </summary>
    private MinecraftLinkStep LinkStep =>
        _linkStep ??= new MinecraftLinkStep(_backend,
            async ct =>
            {
                _msAuth.DropMinecraftSession();
                return await _msAuth.TrySilentAsync(ct);
            });

    /// <summary>
    /// Signs in with Microsoft (silently where possible, otherwise with a device code) and returns
    /// the confirmed license of that account.
    /// </summary>
    public async Task<ConfirmedLicense> ConfirmLicenseAsync(
        Func<DeviceCode, Task>? showDeviceCode,
        IProgress<PlayProgress> progress, CancellationToken ct)
    {
        progress.Report(new PlayProgress("Signing in with Microsoft"));
        MinecraftSession session;
        try
        {
            // The device-code path runs only when the silent attempt yields null, because the
            // right side of ?? is evaluated only then.
            session = await _msAuth.TrySilentAsync(ct)
                      ?? await SignInWithCodeAsync();
        }
        catch (Exception ex) when (IsBadData(ex))
        {
            // Only the exception type name is kept in the message, so the AuthException carries
            // nothing from the failed response itself.
            throw new AuthException(
                "Unexpected Microsoft/Minecraft sign-in response: " + ex.GetType().Name);
        }

        return ConfirmedLicense.From(session);

        // Without a display callback, as in the public PrepareAsync which passes null, a failed
        // silent sign-in ends in MicrosoftSignInRequiredException instead of prompting.
        async Task<MinecraftSession> SignInWithCodeAsync()
        {
            if (showDeviceCode is null)
                throw new MicrosoftSignInRequiredException();
            return await DeviceCodeSignInAsync(showDeviceCode, ct);
        }
    }

    private async Task<MinecraftSession> DeviceCodeSignInAsync(
        Func<DeviceCode, Task> showDeviceCode, CancellationToken ct)
    {
        // The start, finish and fail events bracket one device-code sign-in; the stopwatch times
        // only the successful path.
        Telemetry.Track(LauncherEvents.MsaLinkStart());
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var code = await _msAuth.StartDeviceCodeAsync(ct);
            // The caller's display callback is awaited before the completion call, so the code is
            // shown to the player before the wait for it begins.
            await showDeviceCode(code);
            var session = await _msAuth.CompleteDeviceCodeAsync(code, ct);
            Telemetry.Track(LauncherEvents.MsaLinkFinish(sw.ElapsedMilliseconds));
            return session;
        }
        catch (Exception ex)
        {
            // The failure reason is told whether the token was cancelled, so a cancelled prompt
            // can be reported apart from a real failure; the event is passed lazily as a lambda.
            Telemetry.Track(() => LauncherEvents.MsaLinkFail(
                TelemetryErrors.MsaLinkFailReason(ex, ct.IsCancellationRequested)));
            // A bare rethrow keeps the original exception and its stack for the caller.
            throw;
        }
    }

    /// <summary>
    /// A cached sign-in's token can have expired: when it cannot be refreshed, the device-code prompt
    /// is used instead of launching with a dead token. A different account than the linked one is
    /// refused, not substituted.
    /// </summary>
    private async Task<MinecraftSession> ValidatedForLaunchAsync(
        MinecraftSession session, Func<DeviceCode, Task>? showDeviceCode, CancellationToken ct)
    {
        MinecraftSession? validated;
        try
        {
            validated = await _msAuth.ValidateForLaunchAsync(session, ct);
        }
        catch (Exception ex) when (IsBadData(ex))
        {
            throw new AuthException(
                "Unexpected Minecraft services response: " + ex.GetType().Name);
        }
        // Null here is the case the log line describes: the stored sign-in could not be refreshed,
        // so a fresh device-code sign-in is needed.
        if (validated is null)
        {
            LauncherLog.Info("Microsoft: launch check: the stored sign-in cannot be refreshed; asking for the sign-in code");
            if (showDeviceCode is null)
                throw new MicrosoftSignInRequiredException();
            validated = await DeviceCodeSignInAsync(showDeviceCode, ct);
        }
        // UUIDs are compared as parsed Guids, so spelling does not matter:
        // "12345678-9abc-def0-1234-56789abcdef0" and "123456789ABCDEF0123456789ABCDEF0" are equal.
        // An unparseable value on either side counts as a mismatch.
        if (!Guid.TryParse(validated.Uuid, out var fresh)
            || !Guid.TryParse(session.Uuid, out var expected)
            || fresh != expected)
            throw new MinecraftLinkMismatchException(session.Username, validated.Username);
        return validated;
    }

    /// <summary>End-to-end: resolve build, verify manifest, license check, sync files, launch.</summary>
    public async Task<System.Diagnostics.Process> PlayAsync(
        ServerInfo server,
        Func<DeviceCode, Task>? showDeviceCode,
        IProgress<PlayProgress> progress,
        CancellationToken ct,
        Action<Me>? accountChanged = null)
    {
        // Cheap checks on the advertisement come before any network call.
        if (string.IsNullOrWhiteSpace(server.CurrentBuildId))
            throw new NoBuildException();
        if (server.Status == "maintenance")
            throw new ServerMaintenanceException();
        // Cleared at the start so a launch that fails before linking does not show a notice left
        // from an earlier launch.
        LastLinkNotice = null;

        (server, var buildId, var rp, var files) = await LoadManifestAsync(server, progress, ct);
        // Checked again because LoadManifestAsync may have replaced the advertisement with a
        // freshly listed one whose status differs.
        if (server.Status == "maintenance")
            throw new ServerMaintenanceException();

        // With the manifest loaded first, a missing or invalid build fails before any Microsoft
        // sign-in prompt is shown.
        var license = await ConfirmLicenseAsync(showDeviceCode, progress, ct);
        var msSession = license.Session;
        // The parsed profile id is used later only in its "N" form, in the list of identifying
        // strings stored on LastSession.
        if (!Guid.TryParse(msSession.Uuid, out var profileId))
            throw new AuthException("Minecraft returned an invalid profile id");

        var me = await _backend.GetMeAsync(ct);
        MinecraftLink link;
        try
        {
            // SettleAsync may hand back a different session than the one given; it replaces
            // msSession for the rest of the launch, and its notice becomes LastLinkNotice.
            var settled = await LinkStep.SettleAsync(me, msSession, ct);
            link = settled.Link;
            msSession = settled.Session;
            LastLinkNotice = settled.Notice;
            if (accountChanged is not null)
            {
                // The callback receives a copy of the account with the settled link. Its failure
                // is logged and ignored so the launch goes on.
                try { accountChanged(me with { Minecraft = link }); }
                catch (Exception ex) { LauncherLog.Warn($"Play: account refresh callback failed ({ex.GetType().Name})"); }
            }
        }
        catch (MinecraftLinkMismatchException)
        {
            // Only a link mismatch records the "already_linked" failure event; every other
            // exception propagates without it.
            Telemetry.Track(LauncherEvents.MsaLinkFail("already_linked"));
            throw;
        }

        (var preparedBuildId, var preparedProfile, _, var mcVersion, var install, var gameDir, var clientFiles,
            var earlyWindow, var earlyWindowSkip) = await PrepareAsync(
            server, (buildId, rp, files), license, progress, ct);

        // Preparation can take long, so a silent sign-in is tried again. Its result is adopted
        // only when the UUID string matches exactly. Any failure other than cancellation is logged
        // and the current session is kept.
        MinecraftSession? validated;
        try
        {
            validated = await _msAuth.TrySilentAsync(ct);
            if (validated is not null && validated.Uuid == msSession.Uuid)
                msSession = validated;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LauncherLog.Warn($"Microsoft: session refresh before launch failed ({ex.GetType().Name}); using the current session");
        }
        progress.Report(new PlayProgress("Signing in with Microsoft"));
        // This may still prompt for a device code when a callback was given, and it throws a
        // mismatch when the refreshed session belongs to another account.
        msSession = await ValidatedForLaunchAsync(msSession, showDeviceCode, ct);

        progress.Report(new PlayProgress("Requesting launch authorization"));
        // The authorization is requested only after every file is prepared and the session is
        // validated, so a failure in those steps never uses it up.
        var authorization = await _backend.CreateLaunchAuthorizationAsync(
            new LaunchAuthorizationRequest(server.Id, preparedBuildId, link.GameAccountId), ct);

        // The splash JAR is verified once more; one that fails is left out of the launch.
        (var earlyWindowJar, var earlyWindowSkipReason) =
            await EarlyWindow.VerifyWithReasonAsync(earlyWindow, install.Version, ct);

        // Width and Height stay null when GameWindow is unset, and ServerAddress is null without
        // an endpoint. The classpath includes the splash JAR only when the late verification above
        // returned one.
        var env = new LaunchContext
        {
            PlayerName = msSession.Username,
            PlayerUuid = msSession.Uuid,
            AccessToken = msSession.AccessToken,
            GameDirectory = gameDir,
            AssetsRoot = install.AssetsDir,
            NativesDirectory = install.NativesDir,
            LibraryDirectory = install.LibrariesDir,
            ClasspathEntries = EarlyWindow.Classpath(install.Classpath, earlyWindowJar),
            RamMb = _settings.RamMb,
            ServerAddress = server.Endpoint?.ToString(),
            Width = GameWindow?.Width,
            Height = GameWindow?.Height,
            // The launch marker first, then the diagnostics options.
            ExtraJvmArgs = LauncherMarker.JvmArgs(_settings.BackendUrl, server.Endpoint?.ToString(),
                    me.Username)
                .Concat(DiagProfile.JvmArgs(DiagProfile.Active(_settings.DiagProfile))).ToList()
        };

        // A skip reason from the late verification takes precedence over the one recorded during
        // preparation.
        GameDefaults.Apply(gameDir, preparedProfile.Loader, earlyWindowJar is not null, earlyWindowSkipReason ?? earlyWindowSkip);
        InstanceTools.MarkPlayed(gameDir, preparedBuildId, server.Id);

        // The shader starting preset, only where the instance still needs one.
        try
        {
            // GPU detection runs on the thread pool. The token only stops it from starting, not
            // once it is running.
            if (ShaderPresetSeeder.Needed(gameDir))
            {
                var gpu = await Task.Run(GpuInfo.Detect, ct);
                // Seeding is given the latest instance of the same server, so a pack can keep the
                // settings copied from it. A null CopiedFrom marks a preset newly chosen for the
                // GPU.
                foreach (var seeded in ShaderPresetSeeder.Seed(gameDir, gpu,
                             InstanceTools.LatestInstanceOf(gameDir, server.Id)))
                    LauncherLog.Info(seeded.CopiedFrom is null
                        ? $"Shaders: first start of {seeded.Pack}: preset {seeded.Preset} for GPU «{gpu ?? "unknown"}» (rule {seeded.RuleId ?? "fallback"})"
                        : $"Shaders: {seeded.Pack} keeps the player's settings of {seeded.CopiedFrom}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException)
        {
            // Only file, permission and data errors are swallowed here; any other exception stops
            // the launch.
            LauncherLog.Warn($"Shaders: starting preset not written ({ex.GetType().Name}); the pack defaults apply");
        }

        // A non-blank custom Java path always wins over the Java the installer provided.
        var customJava = !string.IsNullOrWhiteSpace(_settings.JavaPath);
        var java = customJava ? _settings.JavaPath! : install.JavaPath;
        // The major version is formatted invariantly and becomes null when the version has no Java
        // entry. It is reported only for the downloaded Java, never for a custom one.
        var javaVersion = install.Version.JavaVersion?.MajorVersion
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Whether the chosen Java file exists is reported as well, which mainly matters for a
        // custom path that may point nowhere.
        Telemetry.Track(() => LauncherEvents.JavaResolve(
            customJava ? "custom" : "downloaded", File.Exists(java),
            javaVersion: customJava ? null : javaVersion, durationMs: null));
        var command = ArgumentBuilder.Build(install.Version, java, env, _platform);

        // The client files are checked once more right before launch.
        await InstanceVerifier.EnsureCleanAsync(clientFiles, gameDir, ct);

        progress.Report(new PlayProgress("Starting game"));
        // The launch secrets are registered so they can be hidden wherever they would be shown.
        SecretRegistry.Add(msSession.AccessToken, license.Session.AccessToken, authorization.Token);
        // Tokens are deduplicated because the license session and the launch session can hold the
        // same token. Identifying strings are filtered for blanks; for example, a null Email
        // becomes "" and is dropped.
        LastSession = new LaunchSession(
            gameDir, DateTimeOffset.UtcNow, server.Id, preparedBuildId, mcVersion,
            preparedProfile.Loader, preparedProfile.LoaderVersion,
            new[] { msSession.AccessToken, license.Session.AccessToken, authorization.Token }.Distinct().ToList(),
            new[] { msSession.Username, msSession.Uuid, profileId.ToString("N"), link.Name,
                    me.Username, me.DisplayName, me.Email ?? "" }
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToList());
        // The authorization token reaches the game through its environment rather than the command
        // line.
        var launchEnv = new Dictionary<string, string> { ["UC_LAUNCH_AUTHORIZATION"] = authorization.Token };
        // The active diagnostics profile may add its own entries to the same environment.
        DiagProfile.AddEnvironment(DiagProfile.Active(_settings.DiagProfile), launchEnv);
        var started = GameLauncher.Start(command, launchEnv);
        Telemetry.Track(() => LauncherEvents.GameStart(server.Slug, _settings.RamMb, "default",
            javaVersion: customJava ? null : javaVersion));
        return started;
    }

    /// <summary>
    /// Download and integrity-check a build without consuming the single-use launch authorization.
    /// A player must sign in with Microsoft even here.
    /// </summary>
    public async Task<PreparedBuild> PrepareAsync(ServerInfo server, IProgress<PlayProgress> progress,
        CancellationToken ct)
    {
        // The manifest is loaded with the same stale-build replacement that PlayAsync uses.
        var manifest = await LoadManifestAsync(server, progress, ct);
        // With a null callback only a silent sign-in can succeed; otherwise
        // MicrosoftSignInRequiredException is thrown.
        var license = await ConfirmLicenseAsync(null, progress, ct);
        // manifest.Server is passed on because it may be the replacement advertisement rather than
        // the one given.
        return await PrepareAsync(manifest.Server,
            (manifest.BuildId, manifest.Profile, manifest.Files), license, progress, ct);
    }

    /// <summary>Called with the refreshed world when a stale build was replaced by the server's current one.</summary>
    public Action<ServerInfo>? ServerRefreshed { get; set; }

    /// <summary>
    /// Fetches and verifies the current signed manifest; throws NoBuildException/InvalidManifestException,
    /// BackendException or OperationCanceledException. A 404/410 for an advertised build is resolved
    /// against the server list: when the world now advertises another build, that one is used instead
    /// of failing. <paramref name="server"/> in the result is the advertisement actually used.
    /// </summary>
    private async Task<(ServerInfo Server, string BuildId, MinecraftRuntimeProfile Profile, List<ManifestFile> Files)>
        LoadManifestAsync(ServerInfo server, IProgress<PlayProgress> progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(server.CurrentBuildId))
            throw new NoBuildException();
        progress.Report(new PlayProgress("Fetching build manifest"));
        SignedManifest signed;
        try
        {
            // The id is known to be non-blank from the guard above.
            signed = await _backend.GetManifestAsync(server.CurrentBuildId!, ct);
        }
        catch (BackendException ex) when (IsStaleBuild(ex))
        {
            // Only 404 and 410 reach here. When no replacement build exists, the bare throw
            // rethrows the original BackendException. A failure of the second fetch propagates as
            // is.
            var fresh = await FreshBuildAsync(server, ct);
            if (fresh is null) throw;
            server = fresh;
            signed = await _backend.GetManifestAsync(server.CurrentBuildId!, ct);
        }
        // Read after the possible swap, so the verifier checks the signature against the build
        // that was actually fetched.
        var buildId = server.CurrentBuildId!;
        var manifest = _verifier.VerifyAndParse(signed, buildId);

        var profileElement = manifest.RuntimeProfile;
        // Anything that is not a JSON object, such as a missing, null or array value, is rejected
        // before deserializing.
        if (profileElement.ValueKind != JsonValueKind.Object)
            throw new InvalidManifestException("Manifest has no runtime profile");
        var rp = JsonSerializer.Deserialize<MinecraftRuntimeProfile>(
                     manifest.RuntimeProfile, Json.Options)
                 ?? throw new InvalidManifestException("Manifest has no runtime profile");
        // Only the "minecraft" game at schema version 1 is accepted.
        if (rp.GameId != "minecraft" || rp.SchemaVersion != 1)
            throw new InvalidManifestException($"Unsupported runtime profile {rp.GameId} v{rp.SchemaVersion}");
        // && binds tighter than ||, so this rejects a blank Minecraft version, or a blank loader
        // version for fabric or neoforge. A vanilla profile may have no loader version.
        if (string.IsNullOrWhiteSpace(rp.MinecraftVersion)
            || (rp.Loader is "fabric" or "neoforge") && string.IsNullOrWhiteSpace(rp.LoaderVersion))
            throw new InvalidManifestException("Manifest runtime profile has no Minecraft/loader version");
        // A null loader also fails here, since null matches none of the three names.
        if (rp.Loader is not ("fabric" or "neoforge" or "vanilla"))
            throw new InvalidManifestException($"Unsupported loader '{rp.Loader}'");
        // The NeoForge version format is checked by NeoForgeSources before any download uses it.
        if (rp.Loader == "neoforge" && !NeoForgeSources.IsValidVersion(rp.LoaderVersion))
            throw new InvalidManifestException($"Bad NeoForge version '{rp.LoaderVersion}'");

        // A null file list is rejected, but an empty list passes.
        var files = manifest.Files
                    ?? throw new InvalidManifestException("Manifest has no file list");
        return (server, buildId, rp, files);
    }

    /// <summary>
    /// True only for the statuses that mean "build gone" (404/410), never a 5xx outage.
    /// </summary>
    private static bool IsStaleBuild(BackendException ex) =>
        ex.Status is 404 or 410;

    /// <summary>
    /// Re-reads the world list after a stale build and adopts the row with the same world id. Returns
    /// null (the 404 then propagates) when the world is off the list, the list still has the same
    /// build, or the list could not be reloaded.
    /// </summary>
    private async Task<ServerInfo?> FreshBuildAsync(ServerInfo stale, CancellationToken ct)
    {
        IReadOnlyList<ServerInfo> list;
        try
        {
            // The filter lets through any exception except a cancellation the caller asked for. A
            // timeout-style cancellation with ct still live is treated as a failed reload and
            // returns null.
            list = await _backend.ListServersAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            LauncherLog.Warn($"Play: build {stale.CurrentBuildId} of {stale.Slug} not served and " +
                $"the world list could not be reloaded ({ex.GetType().Name})");
            return null;
        }
        // The world is matched by Id, not by slug, so a renamed world is still found.
        var fresh = list.FirstOrDefault(s => s.Id == stale.Id);
        if (fresh is null)
        {
            LauncherLog.Info($"Play: build {stale.CurrentBuildId} of {stale.Slug} not served; " +
                "the world is no longer in the list");
            return null;
        }
        // The refresh callback fires whenever the world is found, even when its build is unchanged
        // or missing. Its exceptions are logged and never stop the load.
        try { ServerRefreshed?.Invoke(fresh); }
        catch (Exception ex) { LauncherLog.Warn($"Play: world refresh callback failed ({ex.GetType().Name})"); }
        // A world that now has no build is reported as NoBuildException instead of rethrowing the
        // original 404.
        if (string.IsNullOrWhiteSpace(fresh.CurrentBuildId))
            throw new NoBuildException();
        // The same build id on the list means nothing newer exists, so the original error is kept.
        if (fresh.CurrentBuildId == stale.CurrentBuildId)
        {
            LauncherLog.Info($"Play: build {stale.CurrentBuildId} of {stale.Slug} not served and the world list still has it");
            return null;
        }
        LauncherLog.Info($"Play: build {stale.CurrentBuildId} of {stale.Slug} replaced by {fresh.CurrentBuildId} on the server; using the new build");
        return fresh;
    }

    /// <summary>
    /// Loader/manifest metadata parsing errors (unexpected JSON shape and the like).
    /// NOT OperationCanceledException: a cancelled download must stay a cancellation.
    /// </summary>
    private static bool IsBadData(Exception ex) =>
        ex is JsonException or KeyNotFoundException or NullReferenceException or FormatException or IndexOutOfRangeException
        || (ex is InvalidOperationException && ex is not ObjectDisposedException);

    /// <summary>Download stages that have their own progress text.</summary>
    public const string StageMods = "mods";
    /// <summary>
    /// These stage names are what DownloadSession snapshots carry and what StageText maps back to
    /// text.
    /// </summary>
    public const string StageFiles = "files";

    /// <summary>
    /// Unknown stages are appended to the generic text, so "assets" becomes "Downloading Minecraft:
    /// assets". A null stage gives the plain text.
    /// </summary>
    public static string StageText(string stage) => stage switch
    {
        StageMods => "Installing VelriVio client mods",
        StageFiles => "Downloading build files",
        null => "Downloading Minecraft",
        _ => "Downloading Minecraft: " + stage
    };

    /// <summary>A build that is downloaded and verified, ready to be launched.</summary>
    public sealed record PreparedBuild(string BuildId, MinecraftRuntimeProfile Profile,
        List<ManifestFile> Files, string MinecraftVersion, InstallResult Install, string GameDirectory,
        IReadOnlyList<ManifestFile> ClientFiles, EarlyWindowJar? EarlyWindow,
        string? EarlyWindowSkipReason = null);

    /// <summary>
    /// Runs the loader and game install, the client mods, the remaining build files and the splash
    /// JAR inside one download session, then verifies every client file. It is shared by PlayAsync
    /// and the public PrepareAsync.
    /// </summary>
    private async Task<PreparedBuild> PrepareAsync(ServerInfo server,
        (string BuildId, MinecraftRuntimeProfile Profile, List<ManifestFile> Files) manifest,
        ConfirmedLicense license,
        IProgress<PlayProgress> progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(license);
        (var buildId, var rp, var files) = manifest;
        var mcVersion = rp.MinecraftVersion;
        // The shared folder holds the installer output and the client-mod cache for all instances;
        // only gameDir is per build and world.
        var shared = Path.Combine(_settings.InstallPath, "shared");
        var gameDir = InstanceTools.PrepareGameDirectory(_settings.InstallPath, buildId, server.Id);
        // The manifest files are narrowed to those this runtime profile needs on the client. The
        // filters below split them into client mods and plain files.
        var clientFiles = ClientModInstaller.ClientFiles(files, rp);
        var dlTelemetry = new DownloadTelemetry("game");

        InstallResult install;
        EarlyWindowJar? earlyWindow;
        string? earlyWindowSkip;
        // Each snapshot is forwarded both to the caller's progress, with its stage text and
        // fraction, and to download telemetry. The session is disposed when this block ends.
        using (var session = DownloadSession.Begin(server.Slug + " build " + buildId,
                   snap =>
                   {
                       progress.Report(new PlayProgress(StageText(snap.Stage), snap.Fraction, snap));
                       dlTelemetry.OnProgress(snap);
                   }))
        {
            dlTelemetry.Session = session;
            // The outcome starts as "failed", so any exception that escapes leaves it so. It
            // becomes "completed" only after every step succeeds.
            session.Outcome = "failed";
            try
            {
                // The plain files are planned up front with the same filter later used for their
                // download, so planned and downloaded items match.
                session.Plan(clientFiles.Where(f => !ClientModInstaller.IsClientMod(f)).Select(ToItem), gameDir);
                try
                {
                    // Metadata parse errors from the installer are wrapped in
                    // DownloadDataException, keeping the original as the inner exception.
                    install = await _installer.InstallAsync(
                        new LoaderSpec(mcVersion, rp.Loader, rp.LoaderVersion, rp.LoaderInstallerSha256),
                        shared, ct: ct);
                }
                catch (Exception ex) when (IsBadData(ex))
                {
                    throw new DownloadDataException("Minecraft/loader metadata could not be read", ex);
                }

                var clientMods = clientFiles.Where(ClientModInstaller.IsClientMod).ToList();
                // The mods stage is entered only when there are client mods, though
                // InstallAllAsync is still called with an empty list.
                if (clientMods.Count > 0)
                    session.EnterStage(StageMods);
                await new ClientModInstaller(_downloads).InstallAllAsync(
                    clientMods, gameDir, Path.Combine(shared, "client-mods"), ct);

                session.EnterStage(StageFiles);
                await _downloads.DownloadAllAsync(
                    clientFiles.Where(f => !ClientModInstaller.IsClientMod(f)).Select(ToItem).ToList(), gameDir,
                    ct: ct);

                (earlyWindow, earlyWindowSkip) = await new EarlyWindow(_downloads).InstallWithReasonAsync(
                    files, rp, install.LibrariesDir, ct);
                // Set only after the splash JAR step too, so a failure there still counts as a
                // failed download.
                session.Outcome = "completed";
                dlTelemetry.End(null, cancelled: false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of the caller's token counts as cancelled. Other
                // OperationCanceledExceptions fall to the general catch and are reported as
                // failures.
                session.Outcome = "cancelled";
                dlTelemetry.End(null, cancelled: true);
                throw;
            }
            catch (Exception ex)
            {
                dlTelemetry.End(ex, cancelled: false);
                throw;
            }
        }

        // Every client file is checked against the manifest before the build is handed out.
        progress.Report(new PlayProgress("Verifying files"));
        // This runs after the download session is disposed, so a corrupt or missing file fails
        // preparation and no build is returned.
        await InstanceVerifier.EnsureCleanAsync(clientFiles, gameDir, ct);

        return new PreparedBuild(buildId, rp, files, mcVersion, install, gameDir, clientFiles,
            earlyWindow, earlyWindowSkip);
    }

    /// <summary>
    /// Manifest-file to download-item bridge for the game sync.
    /// </summary>
    private static DownloadItem ToItem(ManifestFile f) =>
        new(f.Url, f.Path, f.Size, f.Sha256);

    /// <summary>
    /// Checks the installed instance against its manifest listing and reports what is missing or
    /// corrupted. Never launches or requests a launch authorization.
    /// </summary>
    public async Task<VerifyReport> VerifyAsync(ServerInfo server, CancellationToken ct)
    {
        // Progress is discarded. A stale build may still be swapped, but the replacement
        // advertisement is ignored.
        var (_, buildId, rp, files) = await LoadManifestAsync(server, new Progress<PlayProgress>(_ => { }), ct);
        // The instance folder is derived here from the sanitized build id instead of through
        // InstanceTools.PrepareGameDirectory, and nothing is created.
        var gameDir = Path.Combine(_settings.InstallPath, "instances", SafeName(buildId));
        var clientFiles = ClientModInstaller.ClientFiles(files, rp);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var report = await InstanceTools.VerifyAsync(clientFiles, gameDir, ct);
        // Verification only reports findings, hence repaired is always false here.
        Telemetry.Track(() => LauncherEvents.Verify(report.Checked, report.Findings.Count,
            repaired: false, durationMs: sw.ElapsedMilliseconds));
        return report;
    }

    /// <summary>
    /// Each character other than a letter, digit, '-' or '_' becomes '_' and the length is kept:
    /// "b/1.2" becomes "b_1_2".
    /// </summary>
    private static string SafeName(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}
