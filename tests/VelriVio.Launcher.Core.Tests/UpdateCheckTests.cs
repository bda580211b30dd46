/*
 * Exercises the launcher's self-updater against a local StandInServer that serves a signed update
 * feed and a backend: finding offers, judging signatures and versions, refusing rollbacks and
 * revoked packages, and staging the downloaded zip. Each test starts a fresh server and points the
 * process-wide launcher log into its own temp directory, and DisposeAsync restores the earlier log
 * directory and deletes the temp directory. Every updater is built through one helper with the
 * same pinned keys and blocked version, so trust state written by one updater is read back by the
 * next within a test.
 */
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Update;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>U1 and U2: checking the stand-in's signed feed and backend, and staging the offered zip.</summary>
[Collection("t2 process-wide state")]
public sealed class UpdateCheckTests : IAsyncLifetime
{
    /// <summary>
    /// A new test class instance gets its own temp directory, so trust.json and staged updates
    /// start empty for each test.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("vv-update-").FullName;
    /// <summary>
    /// Captured before InitializeAsync redirects the log so DisposeAsync can put it back; the
    /// collection attribute keeps tests sharing this process-wide setting from running in parallel.
    /// </summary>
    readonly string _log = LauncherLog.Directory;
    readonly string _rid = SelfUpdater.CurrentRid();
    StandInServer _server = null!;

    public async Task InitializeAsync()
    {
        LauncherLog.Configure(Path.Combine(_dir, "logs"));
        _server = await StandInServer.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        LauncherLog.Configure(_log);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Shared trust file through which floors and revocation serials carry over from one updater to
    /// the next; unused when trusted is false.
    /// </summary>
    string StatePath => Path.Combine(_dir, "trust.json");

    /// <summary>The updater as the launcher builds it: backend client, pinned keys, trust state on disk (or, without
    /// <paramref name="trusted"/>, the pinned manifest keys alone).</summary>
    SelfUpdater Updater(string? feedUrl, int attempts = 6, bool trusted = true) => new(
        new BackendClient(new HttpClient { BaseAddress = _server.BackendUrl }, new MemoryTokenStore()),
        ManifestVerifier.FromBase64(StandInKey.PinnedKeys),
        new DownloadManager(new HttpClient(), new DownloadOptions { MaxAttempts = attempts }),
        new HttpClient(), feedUrl, isBlocked: v => v == "9.9.9",
        trust: trusted ? UpdateTrust.FromBase64(StandInKey.PinnedKeys, [], StatePath) : null);

    [Fact]
    public async Task CheckAsync_offers_the_feed_version_then_the_304_cache_then_the_backend_when_the_feed_is_down()
    {
        var updater = Updater(_server.Updates.FeedUrl.ToString());
        var offer = await updater.CheckAsync("stable", "1.0.0", _rid);
        Assert.Equal(("1.1.0", false, "feed"), (offer!.Version, offer.Mandatory, updater.LastSource));
        Assert.Null(updater.LastRevocationsResult);

        // An identical second check is answered from the cached copy after the feed replies 304,
        // and returns an equal offer.
        Assert.Equal(offer, await updater.CheckAsync("stable", "1.0.0", _rid));
        Assert.Equal("feed-304", updater.LastSource);

        // Nothing listens on this port, so the feed request fails with HttpRequestException and
        // the updater falls back to the backend, which offers the same version.
        var fallback = Updater(new Uri(StandInFixture.ClosedPort(), "downloads/latest.json").ToString());
        Assert.Equal(offer, await fallback.CheckAsync("stable", "1.0.0", _rid));
        Assert.Equal("backend", fallback.LastSource);
        Assert.IsType<HttpRequestException>(fallback.LastFeedError);
    }

    [Fact]
    public async Task Evaluate_judges_version_brake_platform_and_signature()
    {
        // No feed URL means only the backend is asked, and with no trust state no floor recorded
        // earlier can refuse these offers.
        var updater = Updater(null, trusted: false);
        var offer = await updater.CheckAsync("stable", "0.9.0", _rid);
        Assert.True(offer!.Mandatory); // below minSupported 1.0.0
        Assert.Equal("backend", updater.LastSource);
        Assert.Null(await updater.CheckAsync("stable", "1.1.0", _rid)); // not newer
        Assert.Null(await updater.CheckAsync("stable", "1.0.0", "plan9-x64")); // no asset for that rid
        // The server now serves 9.9.9 at build 120, which the helper's isBlocked predicate
        // refuses.
        _server.Updates.Offer("9.9.9", 120);
        Assert.Null(await updater.CheckAsync("stable", "1.0.0", _rid)); // blocked after a rollback

        // Each variant breaks one check: signed under the revocations prefix, signed for beta
        // while stable is requested, or the body swapped to 3.0.0 after signing.
        var doc = new UpdateManifest(1, "launcher", "stable", "2.0.0", "1.0.0",
            new() { [_rid] = new UpdateAsset("http://127.0.0.1/x.zip", new string('a', 64), 1) }, "", 130);
        var wrongPrefix = StandInKey.Sign(doc, UpdateTrust.RevocationsPrefix);
        var wrongChannel = StandInKey.Sign(doc with { Channel = "beta" }, ManifestVerifier.UpdatePrefix);
        var tampered = StandInKey.Sign(doc, ManifestVerifier.UpdatePrefix) with
        { Manifest = System.Text.Json.JsonSerializer.SerializeToElement(doc with { Version = "3.0.0" }, Json.Options) };
        foreach (var bad in new[] { wrongPrefix, wrongChannel, tampered })
            Assert.Throws<ManifestVerificationException>(() => updater.Evaluate(bad, "stable", "1.0.0", _rid));
        // An unknown channel is expected to surface as a BackendException, not a null offer.
        await Assert.ThrowsAsync<BackendException>(() => updater.CheckAsync("nightly", "1.0.0", _rid));
    }

    [Fact]
    public async Task Revoked_package_and_a_build_below_the_floor_are_refused()
    {
        // With trust on disk, this first check records build 110 as the stable floor.
        var first = await Updater(_server.Updates.FeedUrl.ToString()).CheckAsync("stable", "1.0.0", _rid);
        Assert.Equal("1.1.0", first!.Version); // build 110 is now the channel's floor, kept on disk

        _server.Updates.Offer("1.2.0", 100);
        // A fresh updater reads the floor back from disk, so build 100 is refused as a rollback,
        // first from the feed and then from the backend.
        var restarted = Updater(_server.Updates.FeedUrl.ToString());
        var rollback = await Assert.ThrowsAsync<ManifestVerificationException>(() => restarted.CheckAsync("stable", "1.0.0", _rid));
        Assert.Contains("rollback", rollback.Message);
        Assert.IsType<ManifestVerificationException>(restarted.LastFeedError); // the feed copy was refused first

        _server.Updates.Offer("1.2.0", 120);
        var offer = await restarted.CheckAsync("stable", "1.0.0", _rid);
        // After revoking the offered hash, the next check applies the new revocation list and
        // refuses the same package, storing serial 2.
        _server.Updates.Revoke(offer!.Asset.Sha256);
        var revoked = await Assert.ThrowsAsync<ManifestVerificationException>(() => restarted.CheckAsync("stable", "1.0.0", _rid));
        Assert.Contains("package-revoked", revoked.Message);
        Assert.Equal(2, UpdateTrustState.Load(StatePath).RevocationSerial);

        // A revocation list is applied only when signed under its own prefix and not older than the last one.
        var trust = UpdateTrust.FromBase64(StandInKey.PinnedKeys, [], StatePath);
        // Serial 1 is below the stored serial 2; signed under the wrong prefix it reports
        // unsigned, under the right one stale.
        var stale = new RevocationDocument(1, "launcher", 1, "", [], [], []);
        Assert.Equal("unsigned", trust.ApplyRevocations(StandInKey.Sign(stale, ManifestVerifier.UpdatePrefix)));
        Assert.Equal("stale", trust.ApplyRevocations(StandInKey.Sign(stale, UpdateTrust.RevocationsPrefix)));
    }

    [Fact]
    public async Task StageAsync_downloads_and_verifies_the_zip_and_Validate_rejects_a_file_changed_after_staging()
    {
        // A single attempt makes the wrong-hash download below fail without retries.
        var updater = Updater(_server.Updates.FeedUrl.ToString(), attempts: 1);
        var offer = (await updater.CheckAsync("stable", "1.0.0", _rid))!;
        var root = Path.Combine(_dir, "updates");
        var staged = await updater.StageAsync(offer, root, null);
        // The pending record lists the files in the extracted directory: the main executable and
        // version.txt.
        var pending = UpdateSwap.Stage(root, offer.Version, staged, UpdateSwap.MainExeName());
        Assert.Equal([UpdateSwap.MainExeName(), "version.txt"], pending.Files.Select(f => f.Path).Order());
        Assert.NotNull(UpdateSwap.Validate(root, "1.0.0", out var rejected));
        Assert.Null(rejected);

        // Changing a staged file after Stage makes Validate reject it, delete the staged directory
        // and drop the pending record.
        File.AppendAllText(Path.Combine(staged, "version.txt"), "changed");
        Assert.Null(UpdateSwap.Validate(root, "1.0.0", out rejected));
        Assert.StartsWith("Staged file changed after verification", rejected);
        Assert.False(Directory.Exists(staged));
        Assert.Null(UpdateSwap.Read(root));
        // Only the downloaded zip is left for CleanupApplied to remove.
        Assert.Single(UpdateSwap.CleanupApplied(root, "1.1.0", null, _ => { })); // the downloaded zip

        // A hash that differs from the served zip's must fail verification.
        var wrongHash = offer with { Asset = offer.Asset with { Sha256 = new string('0', 64) } };
        await Assert.ThrowsAsync<IntegrityException>(() => updater.StageAsync(wrongHash, root, null));
    }
}
