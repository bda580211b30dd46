// Stand-in for the backend's build rows (section 1): the signed manifest of each world's current build over
// real files (a client mod, a config file, a server-only mod; on NeoForge also the early-window jar), the files
// themselves under /files/<build>/<path>, single-use launch authorizations, and the account's Minecraft link.
// A build is served while a world of BackendApi.Worlds names it as its CurrentBuildId: a test that sets another
// id there has replaced the build (the old id then answers 404), and World.Maintenance puts a world into
// maintenance.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Manifest;

namespace VelriVio.StandIn;

public sealed class BuildsApi(StandInServer server)
{
    /// <summary>The version of every jar the builds list, the NeoForge early-window jar included.</summary>
    public const string JarVersion = "1.0.0";

    /// <summary>A build: its world and its files (manifest entries without a URL, and their bytes).</summary>
    private sealed record Build(string Id, World World, IReadOnlyList<(ManifestFile Entry, byte[] Bytes)> Files);

    private readonly ConcurrentDictionary<string, Build> _builds = new();
    private readonly List<LaunchAuthorization> _authorizations = [];
    private readonly object _gate = new();

    /// <summary>Every launch authorization issued, oldest first; each token is fresh and given out once.</summary>
    public IReadOnlyList<LaunchAuthorization> Authorizations { get { lock (_gate) return [.. _authorizations]; } }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("builds/{buildId}/manifest", (HttpContext ctx, string buildId) =>
            server.Backend.AccountOf(ctx.Request) is null ? BackendApi.Unauthorized(ctx)
            : Served(buildId) is { } build ? Results.Json(StandInKey.Sign(Manifest(build), ManifestVerifier.Prefix), Json.Options)
            : BackendApi.Problem(ctx, 404, "build-not-found", $"Build {buildId} is not served."));
        app.MapGet("/files/{buildId}/{**path}", (string buildId, string path) =>
            Served(buildId)?.Files.FirstOrDefault(f => f.Entry.Path == path) is { Bytes: { } bytes }
                ? Results.Bytes(bytes, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());
        api.MapPost("launch-authorizations", async (HttpContext ctx) =>
        {
            var body = await BackendApi.Read<LaunchAuthorizationRequest>(ctx);
            if (server.Backend.AccountOf(ctx.Request) is not { } account) return BackendApi.Unauthorized(ctx);
            if (server.Backend.Worlds.FirstOrDefault(w => w.Id == body?.ServerId) is not { } world)
                return BackendApi.Problem(ctx, 404, "server-not-found", "No such world.");
            if (world.Maintenance) return BackendApi.Problem(ctx, 409, "server-maintenance", "The world is in maintenance.");
            if (body!.BuildId != world.CurrentBuildId)
                return BackendApi.Problem(ctx, 409, "build-not-current", "The world now runs another build.");
            if (!server.Backend.Links.TryGetValue(account, out var link) || link.GameAccountId != body.GameAccountId)
                return BackendApi.Problem(ctx, 403, "game-account-mismatch", "The game account is not this account's.");
            var issued = new LaunchAuthorization(BackendApi.Token(), "velrivio-server:" + world.Slug, link.GameAccountId, world.Id,
                world.CurrentBuildId, DateTimeOffset.UtcNow.AddMinutes(5), BackendApi.Token()[..16], StandInKey.KeyId, link.OwnershipVerified);
            lock (_gate) _authorizations.Add(issued);
            return Results.Json(issued, Json.Options);
        });
        api.MapPost("me/minecraft-link", async (HttpContext ctx) =>
        {
            var body = await BackendApi.Read<LinkMinecraftRequest>(ctx);
            if (server.Backend.AccountOf(ctx.Request) is not { } account) return BackendApi.Unauthorized(ctx);
            if (body is null || !Guid.TryParse(body.Uuid, out var uuid) || string.IsNullOrWhiteSpace(body.Name))
                return BackendApi.Problem(ctx, 400, "invalid-minecraft-link", "uuid and name are required.");
            // A token proves the profile: Minecraft services must know it and name the same uuid. The link's
            // ownership is verified when that profile also owns the game.
            var verified = false;
            if (body.MinecraftAccessToken is { } token)
            {
                if (server.Microsoft.ProfileOf(token) is not { } profile)
                    return BackendApi.Problem(ctx, 403, "minecraft-token-invalid", "Minecraft services rejected the token.");
                if (Guid.Parse(profile.Uuid) != uuid)
                    return BackendApi.Problem(ctx, 400, "minecraft-profile-mismatch", "The token belongs to another profile.");
                verified = server.Microsoft.Owns(token);
            }
            var links = server.Backend.Links;
            lock (_gate)
            {
                links.TryGetValue(account, out var existing);
                // One profile per account and one account per profile.
                if ((existing is not null && Guid.Parse(existing.Uuid) != uuid)
                    || links.Any(l => l.Key != account && Guid.Parse(l.Value.Uuid) == uuid))
                    return BackendApi.Problem(ctx, 409, "minecraft-link-exists", "Another Minecraft profile is linked.");
                var link = existing is null
                    ? new MinecraftLink(uuid.ToString("N"), body.Name, verified, "ga-" + BackendApi.Token()[..12], "linked", verified ? "microsoft" : null)
                    : existing with
                    {
                        Name = body.Name, OwnershipVerified = existing.OwnershipVerified || verified,
                        Outcome = verified && !existing.OwnershipVerified ? "verified" : "unchanged",
                        Verification = verified ? "microsoft" : existing.Verification,
                    };
                return Results.Json(links[account] = link, Json.Options);
            }
        });
    }

    /// <summary>The build a world currently names, built on first request; null for any other id.</summary>
    private Build? Served(string buildId) =>
        server.Backend.Worlds.FirstOrDefault(w => w.CurrentBuildId == buildId) is { } world
            ? _builds.GetOrAdd(buildId, id => Make(id, world))
            : null;

    /// <summary>The build's files; the build id is in their text, so each build has its own bytes.</summary>
    private static Build Make(string id, World world)
    {
        var files = new List<(ManifestFile, byte[])>();
        void Add(string path, byte[] bytes, string side, string? modId, string? kind)
        {
            // Mods name the loader and Minecraft version they are made for; the config file fits every target.
            var targeted = modId is not null;
            files.Add((new ManifestFile(path, bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(bytes)), "", side,
                modId, targeted ? JarVersion : null, targeted ? world.MinecraftVersion : null,
                targeted ? world.Loader : null, kind), bytes));
        }
        Add("mods/velrivio-client.jar", Jar($"VelriVio client mod for {world.Name}, build {id}"), "client", "velrivio-client", "mod");
        Add("config/velrivio-client.toml", Encoding.UTF8.GetBytes($"# VelriVio client settings\nworld = \"{world.Slug}\"\nbuild = \"{id}\"\n"),
            "client", null, "config");
        Add("mods/velrivio-server.jar", Jar($"VelriVio server mod for {world.Name}, build {id}"), "server", "velrivio-server", "mod");
        if (world.Loader == "neoforge")
            Add(EarlyWindow.ManifestPath(JarVersion, "neoforge", world.MinecraftVersion),
                Jar("VelriVio early window for NeoForge"), "client", EarlyWindow.ModId, EarlyWindow.Kind);
        return new Build(id, world, files);
    }

    /// <summary>The manifest document, its file URLs on this stand-in.</summary>
    private BuildManifest Manifest(Build b)
    {
        var w = b.World;
        var profile = new MinecraftRuntimeProfile("minecraft", 1, w.MinecraftVersion, w.Loader, w.LoaderVersion ?? "", 21);
        return new BuildManifest(1, b.Id, "minecraft", $"{w.Name} {b.Id}", JsonSerializer.SerializeToElement(profile, Json.Options),
            [.. b.Files.Select(f => f.Entry with { Url = new Uri(server.BaseUri, $"files/{b.Id}/{f.Entry.Path}").ToString() })]);
    }

    /// <summary>A real jar with one text entry; equal text gives equal bytes.</summary>
    private static byte[] Jar(string text) => ContentBuilder.Jar(null, ("velrivio.txt", Encoding.UTF8.GetBytes(text + "\n")));
}
