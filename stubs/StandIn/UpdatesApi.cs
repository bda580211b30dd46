// Stand-in for the launcher update feed and package (section 5): the site's /downloads/latest.json (the library's
// UpdateFeedUrl, with ETag / 304), the launcher zip it points at, and the backend's launcher/updates/{channel} and
// launcher/revocations rows. Every document is signed with StandInKey under its prefix.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Update;

namespace VelriVio.StandIn;

public sealed class UpdatesApi(StandInServer server)
{
    /// <summary>The one channel the feed and the backend know.</summary>
    public const string Channel = "stable";

    /// <summary>An offered version: its build number and the real zip bytes it ships as.</summary>
    private sealed record Package(string Version, long Build, byte[] Zip, string Sha256)
    {
        public string FileName => $"VelriVio.Launcher-{Version}-{SelfUpdater.CurrentRid()}.zip";
    }

    private readonly object _gate = new();
    private Package _package = Pack("1.1.0", 110);
    private readonly List<string> _revokedSha256 = [];
    private long _serial = 1;
    private string _issuedAt = DateTimeOffset.UtcNow.ToString("O");

    /// <summary>The feed's URL on this stand-in, for the launcher's UpdateFeedUrl.</summary>
    public Uri FeedUrl => new(server.BaseUri, "downloads/latest.json");

    /// <summary>Offers <paramref name="version"/> with build number <paramref name="build"/> from now on (until
    /// then 1.1.0, build 110), packed as a fresh zip.</summary>
    public void Offer(string version, long build) => _package = Pack(version, build);

    /// <summary>Revokes a package hash: the revocation document gets it under the next serial.</summary>
    public void Revoke(string packageSha256)
    {
        lock (_gate)
        {
            _revokedSha256.Add(packageSha256);
            _serial++;
            _issuedAt = DateTimeOffset.UtcNow.ToString("O");
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/downloads/latest.json", (HttpContext ctx) =>
        {
            var body = JsonSerializer.Serialize(new { updates = new Dictionary<string, SignedManifest> { [Channel] = UpdateDocument() } }, Json.Options);
            // Ed25519 signatures are deterministic, so an unchanged offer gives the same body and the same tag.
            var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..32] + "\"";
            ctx.Response.Headers.ETag = etag;
            return ctx.Request.Headers.IfNoneMatch.Contains(etag)
                ? Results.StatusCode(StatusCodes.Status304NotModified)
                : Results.Text(body, "application/json");
        });
        app.MapGet("/downloads/{file}", (string file) =>
            _package is var p && file == p.FileName
                ? Results.Bytes(p.Zip, "application/zip", enableRangeProcessing: true)
                : Results.NotFound());
        app.MapGet("/api/v1/launcher/updates/{channel}", (HttpContext ctx, string channel) => channel == Channel
            ? Results.Json(UpdateDocument(), Json.Options)
            : BackendApi.Problem(ctx, 404, "not-found", "No update channel " + channel));
        app.MapGet("/api/v1/launcher/revocations", () =>
        {
            RevocationDocument doc;
            lock (_gate)
                doc = new RevocationDocument(1, SelfUpdater.Product, _serial, _issuedAt, [], [], [.. _revokedSha256]);
            return Results.Json(StandInKey.Sign(doc, UpdateTrust.RevocationsPrefix), Json.Options);
        });
    }

    /// <summary>The signed update document for the current offer, for this machine's rid.</summary>
    private SignedManifest UpdateDocument()
    {
        var p = _package;
        var asset = new UpdateAsset(new Uri(server.BaseUri, "downloads/" + p.FileName).ToString(), p.Sha256, p.Zip.Length);
        var doc = new UpdateManifest(1, SelfUpdater.Product, Channel, p.Version, "1.0.0",
            new() { [SelfUpdater.CurrentRid()] = asset }, "Stand-in launcher " + p.Version, p.Build);
        return StandInKey.Sign(doc, ManifestVerifier.UpdatePrefix);
    }

    /// <summary>A real zip whose root holds the launcher executable and a version file.</summary>
    private static Package Pack(string version, long build)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, UpdateSwap.MainExeName(), $"#!/bin/sh\necho 'VelriVio Launcher {version} (stand-in)'\n");
            Add(zip, "version.txt", version + "\n");
        }
        var bytes = ms.ToArray();
        return new Package(version, build, bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }
}
