using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Manifest;

namespace VelriVio.Launcher.Core.Update;

/// <summary>One platform's launcher archive in the update document.</summary>
public sealed record UpdateAsset(string Url, string Sha256, long Size);

/// <summary>The signed launcher-update document.</summary>
public sealed record UpdateManifest(int SchemaVersion, string Product, string Channel, string Version,
    string MinSupported, Dictionary<string, UpdateAsset> Platforms, string Notes, long? Build = null);

/// <summary>Update offer carried by the signed launcher-update manifest.</summary>
public sealed record UpdateOffer(string Version, bool Mandatory, string Notes, UpdateAsset Asset);

/// <summary>Self-updater for the launcher executable: verified manifest, verified archive, staged
/// next to the install, applied by a helper on next start.</summary>
public sealed class SelfUpdater
{
    public const string Product = "launcher";

    private readonly BackendClient _backend;
    private readonly ManifestVerifier _verifier;
    private readonly DownloadManager _downloads;
    private readonly System.Net.Http.HttpClient _feedHttp;
    private readonly string _feedUrl;
    private readonly Func<string, bool> _isBlocked;
    private readonly UpdateTrust _trust;
    public System.Exception LastFeedError { get; private set; }
    /// <summary>Where the last evaluated document came from: "feed" (a live 200), "feed-304"
    /// (the cache still matched) or "backend". Null before a check.</summary>
    public string LastSource { get; private set; }
    private readonly FeedCache _feedCache = new();

    /// <summary>feedHttp/feedUrl let the launcher read the site's mirror when the backend
    /// is down. isBlocked is the downgrade brake: a version it names is never offered.</summary>
    public SelfUpdater(BackendClient backend, ManifestVerifier verifier, DownloadManager downloads,
        System.Net.Http.HttpClient feedHttp = null, string feedUrl = null, Func<string, bool> isBlocked = null,
        UpdateTrust trust = null)
    {
        _backend = backend; _verifier = verifier; _downloads = downloads;
        _feedHttp = feedHttp; _feedUrl = feedUrl; _isBlocked = isBlocked; _trust = trust;
    }

    public async Task<UpdateOffer> CheckAsync(string channel, string currentVersion, string rid, CancellationToken ct = default)
    {
        // Both are reset so they describe this check only. If the backend path throws, LastSource
        // stays null.
        LastFeedError = null;
        LastSource = null;
        // Refresh the revocation set BEFORE this check judges the document.
        if (_trust is not null) await RefreshRevocationsAsync(ct);
        // The feed is tried only when both the client and the URL were supplied.
        if (_feedHttp is not null && !string.IsNullOrEmpty(_feedUrl))
        {
            try
            {
                // A feed document that fails Evaluate throws into the catch below. That lands in
                // LastFeedError and falls back to the backend, so a bad feed document never blocks
                // the signed manifest.
                var feed = await UpdateFeed.FetchAsync(_feedHttp, _feedUrl, channel, _feedCache, ct);
                if (feed.Document is { } fromFeed)
                {
                    // NotModified means this is the cached document. Either way Evaluate decides —
                    // the cursor and revocation guards must judge in-hand documents too.
                    var offered = Evaluate(fromFeed, channel, currentVersion, rid);
                    // LastSource is set only after Evaluate succeeded, so it never names a source
                    // whose document was refused.
                    LastSource = feed.NotModified ? "feed-304" : "feed";
                    return offered;
                }
                LastFeedError = new LauncherException("The update feed has no document for channel " + channel);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { LastFeedError = ex; }
            // Feed unreachable or empty for the channel: fall through to the signed manifest.
        }
        // The channel is escaped so it stays a single path segment. Backend failures propagate to
        // the caller.
        var signed = await _backend.GetSignedDocumentAsync($"launcher/updates/{Uri.EscapeDataString(channel)}", false, ct);
        var offer = Evaluate(signed, channel, currentVersion, rid);
        LastSource = "backend";
        return offer;
    }

    /// <summary>Result of the last revocation refresh: null when the list was applied or none was
    /// issued, "unreachable" when it could not be fetched, otherwise the reason it was ignored.</summary>
    public string LastRevocationsResult { get; private set; }

    public async Task RefreshRevocationsAsync(CancellationToken ct = default)
    {
        // Without a trust base there is nothing to refresh, and LastRevocationsResult keeps its
        // previous value.
        if (_trust is null) return;
        try
        {
            var signed = await _backend.GetSignedDocumentAsync("launcher/revocations", false, ct);
            LastRevocationsResult = _trust.ApplyRevocations(signed);
            // The reason is logged so "revocations unavailable" is distinguishable from
            // "revocations rejected".
            if (LastRevocationsResult is { } rejected)
                Diagnostics.LauncherLog.Info("Launcher revocation list ignored: " + rejected);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (BackendException ex) when (ex.Status == 404)
        {
            // An honest "no revocation issued".
            LastRevocationsResult = null;
        }
        catch (Exception ex)
        {
            // A fetch failure does not fail the check: the previously applied revocation state
            // keeps judging documents.
            LastRevocationsResult = "unreachable";
            Diagnostics.LauncherLog.Info($"Launcher revocation list not fetched ({ex.GetType().Name}); keeping the local state");
        }
    }

    /// <summary>Verification definition of "good" for the replacement document: valid signature
    /// by a pinned key, right platform entry, and a version newer than the running one (replay of
    /// an old valid document cannot downgrade the launcher).</summary>
    public UpdateOffer Evaluate(SignedManifest signed, string channel, string currentVersion, string rid)
    {
        // WHICH keys may sign updates: set only when a trust base is installed.
        if (_trust is null) _verifier.Verify(signed, ManifestVerifier.UpdatePrefix);
        else if (_trust.ValidSigners(signed, ManifestVerifier.UpdatePrefix).Count == 0)
            throw new ManifestVerificationException("Update document has no valid signature by a pinned, non-revoked key");
        // Parsing happens only after a signature check has passed or thrown.
        var m = JsonSerializer.Deserialize<UpdateManifest>(signed.Manifest, Json.Options)
            ?? throw new LauncherException("Empty update document");
        // A validly signed document for another schema or product is refused here, not treated as
        // "no update".
        if (m.SchemaVersion != 1 || m.Product != Product) throw new ManifestVerificationException("Not a launcher update document");
        if (!string.Equals(m.Channel, channel, StringComparison.Ordinal))
            throw new ManifestVerificationException("Update document is for another channel");
        // SEMANTIC BUILD GUARD, same shape as the catalog's: refuse a document built BELOW what
        // this channel's cursor has already accepted, BEFORE the version comparison below decides
        // whether the user is "current".
        if (_trust is not null)
        {
            // A missing Build counts as 0, and the hash is null when this rid has no entry. The
            // cursor judges the document even when its version turns out not to be newer, so a
            // stale document throws instead of returning null.
            string acceptError = _trust.AcceptUpdate(
                channel,
                m.Build ?? 0,
                m.Platforms.TryGetValue(rid, out var asset) ? asset.Sha256 : null);
            if (acceptError is not null)
                throw new ManifestVerificationException("Update document refused: " + acceptError);
        }
        var offered = ParseVersion(m.Version);
        var current = ParseVersion(currentVersion);
        // The pre-release and build suffixes are stripped, so "1.2.0-beta" against a running
        // "1.2.0" is not an update.
        if (offered <= current) return null;
        // The downgrade brake comes BEFORE the platform check: the session list must answer from
        // any rid, or a build missing this rid would keep the launcher prompting a version it
        // already chased.
        if (_isBlocked?.Invoke(m.Version) == true) return null;
        if (!m.Platforms.TryGetValue(rid, out var platformAsset)) return null;
        // Mandatory only when MinSupported is present and above the running version. For example,
        // current 1.2 with MinSupported 1.3 is mandatory.
        bool mandatory = m.MinSupported is { } min && current < ParseVersion(min);
        return new UpdateOffer(m.Version, mandatory, m.Notes, platformAsset);
    }

    /// <summary>Downloads, verifies (size + sha256), extracts into a staging directory, and returns
    /// the staged directory path. Hash failure is the only hard stop (ManifestVerificationException
    /// bubbles through DownloadManager).</summary>
    public async Task<string> StageAsync(UpdateOffer offer, string stagingRoot, System.IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        // SafeVersion keeps the archive name to a single file name inside stagingRoot.
        var name = "launcher-" + SafeVersion(offer.Version) + ".zip";
        await _downloads.DownloadAllAsync(new[] { new DownloadItem(offer.Asset.Url, name, offer.Asset.Size, offer.Asset.Sha256) },
            stagingRoot, progress, ct);
        var zip = Path.Combine(stagingRoot, name);
        var dest = Path.Combine(stagingRoot, SafeVersion(offer.Version));
        // The previous extraction for this version is removed first, so files from an earlier
        // attempt cannot mix into the new build.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.CreateDirectory(dest);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            // Directory entries are skipped; each file's parent directory is created from its own
            // path below.
            if (entry.FullName.EndsWith('/')) continue;
            // Every entry path is resolved against dest through PathSafety before anything is
            // written.
            var full = PathSafety.ResolveUnder(dest, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            entry.ExtractToFile(full, overwrite: true);
        }
        return dest;
    }

    /// <summary>
    /// "1.4.2-beta+7" parses as 1.4.2. Version needs at least major.minor, so "3" throws
    /// LauncherException.
    /// </summary>
    public static Version ParseVersion(string v) =>
        Version.TryParse(v.Split('-', '+')[0], out var parsed)
            ? parsed
            : throw new LauncherException("Invalid version: " + v);

    /// <summary>
    /// Anything other than letters, digits, '-' and '.' becomes '_'. For example, "1.2.0+build/7"
    /// becomes "1.2.0_build_7".
    /// </summary>
    private static string SafeVersion(string v)
    {
        var chars = System.Linq.Enumerable.Select(v, c =>
            char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
        return new string(System.Linq.Enumerable.ToArray(chars));
    }

    /// <summary>Runtime identifier for the current platform, used to pick the update asset.</summary>
    public static string CurrentRid()
    {
        // Every architecture other than Arm64, x86 included, maps to "x64".
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        // Any OS other than macOS or Windows is reported as "linux".
        var os = System.OperatingSystem.IsMacOS() ? "osx" : System.OperatingSystem.IsWindows() ? "win" : "linux";
        return os + "-" + arch;
    }
}
