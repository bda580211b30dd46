using System.Net;
using System.Text.Json;
using VelriVio.Launcher.Core.Analytics;
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>Jobs B1-B13 against the backend stand-in, called the way the launcher calls them.</summary>
public sealed class BackendTests(StandInFixture fx) : IClassFixture<StandInFixture>
{
    BackendApi Api => fx.Server.Backend;

    /// <summary>
    /// Opens a second token store over the same secrets and backend URL, so it reads what the
    /// client persisted rather than what the client holds in memory; B3 expects null here after the
    /// session is revoked.
    /// </summary>
    TokenPair? Stored(ISecretStore secrets) => new SecretTokenStore(secrets, fx.Server.BackendUrl).Tokens;

    /// <summary>
    /// Pulls the eventName of each entry in the batch's events array, in the order they were sent.
    /// </summary>
    static string[] EventNames(ReceivedAnalyticsBatch b) =>
        [.. b.Batch.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("eventName").GetString()!)];

    /// <summary>
    /// Runs once per SecondFactorKind, each time with fresh secrets and a fresh client, so each
    /// stored pair belongs to that pass only.
    /// </summary>
    [Fact]
    public async Task B1_password_sign_in_with_each_second_factor_and_the_puzzle()
    {
        var tess = Api.Account("tess");
        foreach (var kind in Enum.GetValues<SecondFactorKind>())
        {
            var secrets = new TestSecrets();
            var client = fx.Backend(secrets, device: "dev-b1");
            // A first step with no factor must not finish the sign-in: it names totp as the method
            // and lists all three choices.
            var ask = await client.LoginStepAsync("tess", tess.Password, null);
            Assert.Equal((false, "totp"), (ask.Done, ask.Method));
            Assert.Equal(["totp", "recovery", "email"], ask.Methods!);
            Assert.False(client.IsLoggedIn);
            // TOTP is computed from the account's secret at the current time, Recovery uses the
            // first recovery code, and any other kind falls to the email code.
            var code = kind switch
            {
                SecondFactorKind.Totp => StandInAccount.Totp(tess.TotpSecret!, DateTimeOffset.UtcNow),
                SecondFactorKind.Recovery => tess.RecoveryCodes[0],
                _ => tess.EmailCode!,
            };
            // Single requires exactly one recorded session carrying the stored access token, so
            // each pass must create its own session.
            Assert.True((await client.LoginStepAsync("tess", tess.Password, new SecondFactor(kind, code))).Done);
            // The pair is in the launcher's secret store, and the backend saw the device header.
            Assert.Equal("dev-b1", Api.Sessions.Single(s => s.AccessToken == Stored(secrets)!.AccessToken).Device);
        }

        // Repeated failures from one device: the right password then passes only with the puzzle solved.
        var alice = fx.Backend(device: "dev-b1-pow");
        // PowAfterFailures wrong passwords from the one device header; the next sign-in with the
        // right password is expected to succeed.
        for (var i = 0; i < BackendApi.PowAfterFailures; i++)
            await Assert.ThrowsAsync<BackendException>(() => alice.LoginAsync("alice", "wrong password"));
        await alice.LoginAsync("alice", Api.Account("alice").Password);
        Assert.True(alice.IsLoggedIn);
    }

    [Fact]
    public async Task B2_website_sign_in_redirects_to_the_loopback_callback_and_the_code_is_exchanged_once()
    {
        // The code wait starts before the browser request, so the loopback callback is already
        // listened for when the redirect arrives; disposing signIn ends the listener.
        using var signIn = new BrowserSignIn();
        var wait = signIn.WaitForCodeAsync(new BrowserSignIn.Pages("Done", "Back to the launcher", "Cancelled", "", "Error"),
            TimeSpan.FromSeconds(30));
        using var browser = new HttpClient();
        // HttpClient follows redirects by default, so this one GET goes on to the loopback
        // callback, and OK is the status of the final page.
        var page = await browser.GetAsync(signIn.AuthorizeUri(fx.Server.BaseUri.ToString(), "en"));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var code = await wait;

        var client = fx.Backend();
        await client.ExchangeLauncherCodeAsync(code, signIn.Pkce.Verifier);
        Assert.Equal(Api.SiteLogin, (await client.GetMeAsync()).Username);
        // A second exchange of the same code and verifier, even from a new client, must fail.
        await Assert.ThrowsAsync<BackendException>(() => fx.Backend().ExchangeLauncherCodeAsync(code, signIn.Pkce.Verifier));
    }

    [Fact]
    public async Task B3_expired_access_is_refreshed_once_and_a_revoked_session_signs_out()
    {
        var secrets = new TestSecrets();
        var client = await fx.SignedIn("alice", secrets);
        var first = Stored(secrets)!;
        // Only the access token is expired, so GetMeAsync succeeds by refreshing, and the new pair
        // carries a different refresh token.
        Api.ExpireAccessToken(first.AccessToken);
        Assert.Equal("alice", (await client.GetMeAsync()).Username);
        var second = Stored(secrets)!;
        Assert.NotEqual(first.RefreshToken, second.RefreshToken);

        // Another launcher holding the same session signs out: the server revokes it.
        var copy = new TestSecrets();
        // Writing the same pair into a separate store gives a second client the same server
        // session.
        new SecretTokenStore(copy, fx.Server.BackendUrl).Tokens = second;
        var other = fx.Backend(copy);
        await other.LogoutAsync();
        Assert.False(other.IsLoggedIn);

        // Once the other client logs out, this client's next call gets 401, marks it signed out
        // and clears its stored pair.
        var ex = await Assert.ThrowsAsync<BackendException>(() => client.GetMeAsync());
        Assert.Equal(401, ex.Status);
        Assert.False(client.IsLoggedIn);
        Assert.Null(Stored(secrets));
    }

    [Fact]
    public async Task B4_account_worlds_over_cursor_pages_and_live_counts()
    {
        // bob's account is linked to the Alex_VV profile.
        var client = await fx.SignedIn("bob");
        var me = await client.GetMeAsync();
        Assert.Equal(("bob", "Alex_VV"), (me.Username, me.Minecraft?.Name));

        var worlds = await client.ListServersAsync();
        Assert.Equal(["vanilla", "fabric", "neoforge"], worlds.Select(w => w.Slug));
        // Index 1 is fabric, by the order asserted on the line above.
        var fabric = worlds[1];
        Assert.Equal("Fabric " + OfficialContent.FabricLoaderVersion, ServerFacts.LoaderLabel(fabric));
        Assert.Equal("Легкі моди на Fabric.", ServerFacts.Description(fabric, "uk"));
        Assert.Equal(Api.Worlds[1].CurrentBuildId, ServerFacts.Changelog(fabric)?.BuildName);

        var status = await client.GetServerStatusAsync();
        // The world's player count comes from the live status entry with the same slug, and the
        // total must equal the sum over all entries.
        Assert.Equal(Api.Worlds[1].PlayersOnline, ServerCatalog.PlayersOf(fabric, status.Servers.Single(s => s.Slug == "fabric")));
        Assert.Equal(status.Servers.Sum(s => s.PlayersOnline), status.TotalOnline);
    }

    [Fact]
    public async Task B5_service_health_reports_maintenance_for_the_service_and_one_world()
    {
        var client = fx.Backend();
        var now = DateTimeOffset.UtcNow;
        // With no maintenance set and every service up, there is no notice at all.
        Assert.Null(ServiceHealth.Evaluate(await client.GetLauncherStatusAsync(), null, "en", now));

        var world = Api.Worlds.Single(w => w.Slug == "neoforge");
        // These change state on the shared server; the finally block puts back the defaults for
        // the tests that follow.
        world.Maintenance = true;
        Api.Maintenance = new LauncherMaintenance(true, "ops",
            JsonSerializer.SerializeToElement(new { en = "Back soon", uk = "Скоро повернемось" }), now.AddHours(1));
        try
        {
            var status = await client.GetLauncherStatusAsync();
            var notice = ServiceHealth.Evaluate(status, null, "uk", now)!;
            Assert.Equal((ServiceNoticeKind.Maintenance, "Скоро повернемось"), (notice.Kind, notice.Message));
            Assert.True(ServiceHealth.IsServerMaintenance(status, world.Id));
            // Only the world marked here is in maintenance, so the vanilla world id reports false.
            Assert.False(ServiceHealth.IsServerMaintenance(status, "srv-vanilla"));

            // Out of maintenance, a degraded service is what the player is told.
            Api.Maintenance = new LauncherMaintenance(false, null, null, null);
            // The degraded third service shows up as degraded downloads, not degraded sign-in.
            Api.Services = ("up", "up", "degraded");
            notice = ServiceHealth.Evaluate(await client.GetLauncherStatusAsync(), null, "en", now)!;
            Assert.Equal((ServiceNoticeKind.Degraded, false, true), (notice.Kind, notice.AuthDegraded, notice.DownloadsDegraded));
        }
        finally
        {
            world.Maintenance = false;
            Api.Maintenance = new LauncherMaintenance(false, null, null, null);
            Api.Services = ("up", "up", "up");
        }
    }

    [Fact]
    public async Task B6_news_feed_unread_badge_mark_read_and_safe_links()
    {
        // Anonymous, with a limit of 3 and Ukrainian titles; the first item is the newest.
        var page = await fx.Backend().GetNewsAsync("uk", 3);
        Assert.Equal(3, page.Items.Count);
        Assert.Equal("NeoForge Deep відкрито", page.Items[0].Title);

        var client = await fx.SignedIn("alice");
        var items = (await client.GetNewsAsync("en")).Items;
        // Before anything is marked, every listed item is unread and the latest id is items[0];
        // marking items[2] as seen leaves items[0] and items[1], a count of 2.
        Assert.Equal(new NewsUnread(items.Count, items[0].Id), await client.GetNewsUnreadAsync("en"));
        Assert.Equal(new NewsUnread(2, items[0].Id), await client.MarkNewsSeenAsync("en", items[2].Id));
        Assert.Equal(2, (await client.GetNewsUnreadAsync("en"))!.Count);
        // An item without its own https url opens the site's article page.
        Assert.Equal("https://velrivio.example/news/" + items[1].Slug, NewsLinks.Resolve(items[1])!.ToString());
    }

    [Fact]
    public async Task B7_skin_png_of_a_linked_profile_and_null_otherwise()
    {
        var client = fx.Backend();
        // The skin is looked up by the Minecraft uuid linked to bob's account id.
        var png = (await client.GetSkinPngAsync(Api.Links[Api.Account("bob").Id].Uuid))!;
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
        // A PNG file opens with an 8-byte signature, then the IHDR length (4 bytes) and type (4
        // bytes); the width is big-endian at bytes 16-19, so byte 19 holding 64 means 64 pixels
        // wide.
        Assert.Equal(64, png[19]); // IHDR width, low byte
        // An unknown uuid, a path-like value and a non-uuid all give null rather than an error.
        Assert.Null(await client.GetSkinPngAsync(Guid.NewGuid().ToString()));
        Assert.Null(await client.GetSkinPngAsync("../../etc"));
        Assert.Null(await MojangSkin.GetSkinPngAsync("not-a-uuid"));
    }

    [Fact]
    public async Task B8_unlink_requests_list_create_cancel_and_the_window()
    {
        var client = await fx.SignedIn("bob");
        var before = (await client.GetUnlinkRequestsAsync())!;
        Assert.True(UnlinkRules.CanRequest(before));
        // The padded five-letter reason is too short.
        Assert.Equal(UnlinkReasonCheck.TooShort, UnlinkRules.CheckReason("  moved  ", before));

        const string reason = "I moved to another Minecraft account.";
        // The reason is sent padded, and the assertion shows it is stored trimmed.
        var open = await client.CreateUnlinkRequestAsync("  " + reason + " ");
        Assert.Equal(("open", reason), (open.Status, open.Reason));
        var listed = (await client.GetUnlinkRequestsAsync())!;
        Assert.Equal(open.Id, UnlinkRules.OpenOf(listed)?.Id);
        Assert.False(UnlinkRules.CanRequest(listed));
        // A second request while one is open is classified as AlreadyOpen.
        Assert.Equal(UnlinkFailure.AlreadyOpen,
            UnlinkRules.Classify(await Assert.ThrowsAsync<BackendException>(() => client.CreateUnlinkRequestAsync(reason))));
        Assert.Equal("cancelled", (await client.CancelUnlinkRequestAsync(open.Id!)).Status);

        // Three requests per window: the fourth is refused with the wait until a slot frees (Retry-After).
        for (var i = 1; i < BackendApi.UnlinkPerWindow; i++)
            await client.CancelUnlinkRequestAsync((await client.CreateUnlinkRequestAsync(reason)).Id!);
        // The first request plus UnlinkPerWindow-1 more from the loop fill the window, even though
        // each was cancelled; with three per window, this is the fourth.
        var limited = await Assert.ThrowsAsync<BackendException>(() => client.CreateUnlinkRequestAsync(reason));
        Assert.Equal(UnlinkFailure.RateLimited, UnlinkRules.Classify(limited));
        // Retry-After just under 30 days means the oldest request in the window, made moments ago,
        // frees its slot about 30 days from now.
        Assert.InRange(limited.RetryAfter!.Value, TimeSpan.FromDays(29.99), TimeSpan.FromDays(30));
        Assert.False(UnlinkRules.CanRequest((await client.GetUnlinkRequestsAsync())!));
    }

    [Fact]
    public async Task B9_recall_code_is_granted_once_to_a_returning_player()
    {
        var alice = await fx.SignedIn("alice"); // away 40 days
        // The code is accepted with surrounding spaces here and in capitals below, so matching
        // ignores padding and case.
        var granted = await alice.RedeemRecallAsync(" comeback72 ");
        Assert.Equal(("granted", true, 72), (granted.Status, granted.Eligible, granted.WindowHours));
        Assert.Equal("already-redeemed", (await alice.RedeemRecallAsync("COMEBACK72")).Status);
        Assert.False((await (await fx.SignedIn("bob")).RedeemRecallAsync("comeback72")).Eligible); // away 2 days
    }

    [Fact]
    public async Task B10_privacy_flag_is_kept_on_the_account()
    {
        var client = await fx.SignedIn("alice");
        Assert.False(await client.GetAnalyticsOptOutAsync());
        Assert.True(await client.SetAnalyticsOptOutAsync(true));
        // A fresh sign-in still sees the flag, so it is kept on the server account, and it stays
        // set for later tests that use alice.
        Assert.True(await (await fx.SignedIn("alice")).GetAnalyticsOptOutAsync());
    }

    [Fact]
    public async Task B11_usage_statistics_flush_to_the_backend_and_opt_out_keeps_only_essential_events()
    {
        // Temporary queue directory, deleted in the finally block.
        var dir = Directory.CreateTempSubdirectory("vv-analytics-").FullName;
        try
        {
            var client = await fx.SignedIn("bob");
            var optedOut = false;
            var queuePath = Path.Combine(dir, "analytics-queue.json");
            // The sender and the opt-out check are delegates read at call time, so flipping
            // optedOut below changes behaviour without a new client.
            using var analytics = new AnalyticsClient(Guid.NewGuid(), "1.4.2", new AnalyticsQueue(queuePath), queuePath,
                () => client.PostAnalyticsAsync, () => optedOut);
            Assert.True(analytics.Track(LauncherEvents.Start("1.4.2", false, 1200, "uk")));
            // An event name outside the catalogue is refused at Track.
            Assert.False(analytics.Track(new TelemetryEvent("launcher.not_in_catalogue", new())));
            await analytics.FlushAsync(CancellationToken.None);
            var sent = Api.AnalyticsBatches.Single();
            Assert.Equal(("acc-bob", false), (sent.AccountId, sent.OptedOut));
            Assert.Equal(["launcher.start"], EventNames(sent));
            // A successful flush leaves the on-disk queue empty.
            Assert.Empty(new AnalyticsQueue(queuePath).Peek(10));

            // Queued before the switch, dropped at the flush after it; a crash exit is essential and travels.
            Assert.True(analytics.Track(LauncherEvents.ScreenView("home", null, null)));
            optedOut = true;
            Assert.False(analytics.Track(LauncherEvents.Start("1.4.2", true, 300, "uk")));
            Assert.True(analytics.Track(LauncherEvents.GameExit(1, true, 60, null, "fabric")));
            await analytics.FlushAsync(CancellationToken.None);
            // Index 1 is the second batch this class's server has received, which assumes no other
            // test posted analytics.
            var optOut = Api.AnalyticsBatches[1];
            Assert.True(optOut.OptedOut);
            Assert.Equal(["launcher.game_exit"], EventNames(optOut));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task B12_crash_report_from_the_game_folder_waits_offline_then_uploads_redacted()
    {
        var root = Directory.CreateTempSubdirectory("vv-crash-").FullName;
        try
        {
            var gameDir = Path.Combine(root, "game");
            Directory.CreateDirectory(Path.Combine(gameDir, "crash-reports"));
            var startedAt = DateTimeOffset.UtcNow.AddMinutes(-1);
            File.WriteAllText(Path.Combine(gameDir, "crash-reports", "crash-2025-06-01_10.00.00-client.txt"),
                "---- Minecraft Crash Report ----\nDescription: Rendering overlay\n" +
                "java.lang.IllegalStateException: handshake with secret-mc-token-123 failed for Steve_VV\n" +
                "\tBackend API: Stand-in GPU 9000\n");
            // The report text carries a token and a player name that the session below lists as
            // values to hide, and the upload is later checked for both.
            var info = CrashDetector.Collect(gameDir, startedAt, 1)!;
            var session = new LaunchSession(gameDir, startedAt, "srv-fabric", "fabric-1", "1.21.1", "fabric",
                OfficialContent.FabricLoaderVersion, ["secret-mc-token-123"], ["Steve_VV"]);
            var upload = CrashReportBuilder.Build(session, info, "1.4.2", PlatformInfo.Current, auto: true);

            // Offline: the upload fails for now and the report waits in the outbox.
            var offline = new BackendClient(new HttpClient { BaseAddress = new Uri(StandInFixture.ClosedPort(), "api/v1/") },
                new MemoryTokenStore { Tokens = new TokenPair("a", "r") });
            Assert.True(PendingCrashReports.IsRetryable((await Record.ExceptionAsync(() => offline.UploadCrashReportAsync(upload)))!));
            var outbox = new PendingCrashReports(Path.Combine(root, "pending-crash"));
            Assert.True(outbox.Save(upload));

            // Back online: the outbox drains to the backend.
            var client = await fx.SignedIn("alice");
            // Null from SendAllAsync together with an empty directory means every saved report was
            // sent.
            Assert.Null(await outbox.SendAllAsync(r => client.UploadCrashReportAsync(r)));
            Assert.Empty(Directory.GetFiles(outbox.Directory));
            var received = Api.CrashReports.Single();
            // The GPU field equals the text of the report's Backend API line.
            Assert.Equal(("acc-alice", "crash-report", "Stand-in GPU 9000", "srv-fabric"),
                (received.AccountId, received.Report.Kind, received.Report.Gpu, received.Report.ServerId));
            Assert.Contains("IllegalStateException", received.Report.Report);
            Assert.DoesNotContain("secret-mc-token-123", received.Report.Report);
            Assert.DoesNotContain("Steve_VV", received.Report.Report);
            // A launcher exception is reported only by the player's choice, so it is not automatic.
            Assert.Null(CrashReportBuilder.BuildLauncherException("settings", new IOException("disk full"), "1.4.2",
                PlatformInfo.Current, [], "").Auto);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task B13_published_keys_verify_what_the_backend_signs()
    {
        var client = await fx.SignedIn("alice");
        // The key published with the manifest role must carry the library's prefix and the ed25519
        // algorithm.
        var key = (await client.GetKeysAsync()).Keys.Single(k => k.Role == "manifest");
        Assert.Equal((ManifestVerifier.Prefix, "ed25519"), (key.SignedMessagePrefix, key.Algorithm));
        var verifier = ManifestVerifier.FromBase64(new Dictionary<string, string> { [key.KeyId] = key.PublicKey });
        // A verifier built only from the published key must accept the backend's signed fabric-1
        // manifest.
        Assert.Equal("fabric-1", verifier.VerifyAndParse(await client.GetManifestAsync("fabric-1"), "fabric-1").BuildId);
    }

    [Fact]
    public async Task Problems_are_mapped_and_routes_an_older_backend_lacks_read_as_null()
    {
        var ex = await Assert.ThrowsAsync<BackendException>(() => fx.Backend().LoginAsync("alice", "not her password"));
        Assert.Equal((401, true), (ex.Status, ex.Is("invalid-credentials")));
        Assert.False(string.IsNullOrEmpty(ex.CorrelationId));
        Assert.Equal("The login, password or code is wrong.", ex.Message);
        // The same problem is also mapped to the launcher's own error code.
        Assert.Equal("login-invalid", PlayErrors.Describe(ex, "en")?.Code);

        var older = new BackendClient(new HttpClient { BaseAddress = new Uri(fx.Server.BaseUri, "api/v0/") },
            new MemoryTokenStore { Tokens = new TokenPair("a", "r") });
        Assert.Null(await older.GetNewsUnreadAsync("en"));
        Assert.Null(await older.MarkNewsSeenAsync("en", "n1"));
        Assert.Null(await older.GetUnlinkRequestsAsync());
        Assert.Null(await older.GetAnalyticsOptOutAsync());
        Assert.Null(await older.GetLauncherStatusAsync());
    }
}
