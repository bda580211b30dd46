/*
 * Fetches game version descriptions and loader profiles over HTTP, checks them against SHA-1
 * hashes, merges a loader profile onto its base version and turns the library list into
 * downloadable artifacts for one platform. GetVanillaAsync looks up a version in the official
 * manifest and compares the downloaded bytes with its listed hash before deserializing.
 * GetFabricProfileAsync picks a stable loader when none is given, parses the profile with
 * ParseFabricProfile, and fills missing library hashes from .sha1 files beside each artifact.
 * Merge then combines parent and child, and SelectLibraries filters libraries by rules and
 * platform, using those locked hashes for entries without download data.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VelriVio.Launcher.Core.Minecraft;

public sealed class VersionResolver
{
    private readonly HttpClient _http;

    public VersionResolver(HttpClient http) => _http = http;

    public async Task<VersionManifest> GetVersionManifestAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<VersionManifest>(OfficialSources.VersionManifestUrl, Json.Options, ct)
           ?? throw new LauncherException("Empty Mojang version manifest");

    /// <summary>Fetch and hash-verify a vanilla version JSON by id from the official manifest.</summary>
    public async Task<VersionJson> GetVanillaAsync(string mcVersion, CancellationToken ct = default)
    {
        var manifest = await GetVersionManifestAsync(ct);
        // Takes the first entry whose id matches exactly, case-sensitively.
        var entry = manifest.Versions.FirstOrDefault(v => v.Id == mcVersion)
            ?? throw new LauncherException($"Minecraft version {mcVersion} not found in Mojang manifest");
        var url = OfficialSources.RequireMojang(entry.Url, "Version JSON");
        var json = await _http.GetByteArrayAsync(url, ct);
        // The hash covers the raw downloaded bytes before deserializing, so any byte change fails;
        // case is ignored because Sha1Hex is lowercase.
        if (!Hashes.Sha1Hex(json).Equals(entry.Sha1, StringComparison.OrdinalIgnoreCase)) throw new IntegrityException("Mojang version JSON hash mismatch");
        return JsonSerializer.Deserialize<VersionJson>(json, Json.Options)!;
    }

    /// <summary>Fetch the Fabric launcher profile JSON for a given loader version and lock missing library hashes.</summary>
    public async Task<(VersionJson Profile, List<FabricLibraryHash> Hashes)> GetFabricProfileAsync(
        string mcVersion, string? loaderVersion, CancellationToken ct = default)
    {
        if (loaderVersion is null)
        {
            using var loaders = await _http.GetFromJsonAsync<JsonDocument>(
                $"{OfficialSources.FabricMetaUrl}versions/loader/{Uri.EscapeDataString(mcVersion)}", ct)
                ?? throw new LauncherException("Empty Fabric loader list");
            // Uses the first loader flagged stable in list order; GetProperty throws if an entry
            // lacks loader, stable or version.
            foreach (var e in loaders.RootElement.EnumerateArray())
            {
                if (e.GetProperty("loader").GetProperty("stable").GetBoolean())
                {
                    loaderVersion = e.GetProperty("loader").GetProperty("version").GetString();
                    break;
                }
            }
            if (loaderVersion is null) throw new LauncherException($"No stable Fabric loader for {mcVersion}");
        }

        var url = $"{OfficialSources.FabricMetaUrl}versions/loader/{Uri.EscapeDataString(mcVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json";
        var (profile, hashes) = ParseFabricProfile(await _http.GetByteArrayAsync(url, ct));

        // Resolve Fabric's SHA1 when its launcher profile does not include the artifact hash.
        for (var i = 0; i < hashes.Count; i++)
        {
            var lib = hashes[i];
            if (lib.Sha1 is not null || lib.Url is null) continue;
            // E.g. name "a.b:c:1.0" appends "/a/b/c/1.0/c-1.0.jar.sha1" to the URL stripped of
            // trailing slashes.
            var shaUrl = $"{lib.Url.TrimEnd('/')}/{MavenPath(lib.Name)}.sha1";
            var sha = (await _http.GetStringAsync(shaUrl, ct)).Trim();
            // Only the length is checked: the trimmed text must be 40 characters, the length of a
            // hex SHA-1.
            if (sha.Length != 40) throw new IntegrityException($"Bad sha1 for {lib.Name}");
            // Records are immutable, so the slot is replaced with a copy carrying the hash;
            // entries already hashed or without a URL keep their values.
            hashes[i] = lib with { Sha1 = sha };
        }
        return (profile, hashes);
    }

    public static (VersionJson Profile, List<FabricLibraryHash> Hashes) ParseFabricProfile(byte[] json)
    {
        // The same bytes are parsed twice: once into the typed profile and once as a document to
        // read each library's url, sha1 and size.
        var profile = JsonSerializer.Deserialize<VersionJson>(json, Json.Options)!;
        using var doc = JsonDocument.Parse(json);
        var hashes = new List<FabricLibraryHash>();
        // A profile without libraries yields an empty list; a library without a name makes
        // GetProperty throw.
        if (doc.RootElement.TryGetProperty("libraries", out var libs))
            foreach (var lib in libs.EnumerateArray())
                hashes.Add(new FabricLibraryHash(
                    lib.GetProperty("name").GetString()!,
                    lib.TryGetProperty("url", out var u) ? u.GetString() : null,
                    lib.TryGetProperty("sha1", out var s) ? s.GetString() : null,
                    lib.TryGetProperty("size", out var size) ? size.GetInt64() : null));
        return (profile, hashes);
    }

    /// <summary>Overlay a loader profile onto its parent vanilla profile (Fabric/Forge semantics).</summary>
    public static VersionJson Merge(VersionJson parent, VersionJson child)
    {
        var libs = child.Libraries ?? [];
        var childKeys = libs.Select(l => GaKey(l.Name)).ToHashSet();
        // Loader overrides vanilla per group:artifact; vanilla keeps anything the loader omits.
        var merged = libs.Concat((parent.Libraries ?? []).Where(l => !childKeys.Contains(GaKey(l.Name)))).ToList();

        // Child arguments are appended after the parent's, for both game and JVM lists.
        var args = new Arguments(
            Concat(parent.Arguments?.Game, child.Arguments?.Game),
            Concat(parent.Arguments?.Jvm, child.Arguments?.Jvm));

        // All other properties come from the parent; InheritsFrom is cleared because the result is
        // already merged.
        return parent with
        {
            Id = child.Id,
            MainClass = child.MainClass,
            Arguments = args,
            Libraries = merged,
            InheritsFrom = null,
            Type = child.Type ?? parent.Type,
        };
    }

    private static List<Argument>? Concat(List<Argument>? a, List<Argument>? b)
    {
        // Two null lists stay null, so a version without arguments gains no empty list.
        if (a is null && b is null) return null;
        var list = new List<Argument>(a ?? []);
        list.AddRange(b ?? []);
        return list;
    }

    /// <summary>Group:artifact[:classifier] key, ignoring the version so loader jars override vanilla ones.</summary>
    private static string GaKey(string name)
    {
        var parts = name.Split(':');
        // A name with fewer than two colon-separated parts throws when reading parts[1].
        return parts.Length >= 4 ? $"{parts[0]}:{parts[1]}:{parts[3]}" : $"{parts[0]}:{parts[1]}";
    }

    /// <summary>Maven layout path for a coordinate: group:artifact:version[:classifier][@ext].</summary>
    public static string MavenPath(string name)
    {
        var ext = "jar";
        var at = name.IndexOf('@');
        // An @ suffix sets the extension, e.g. "g:a:1@zip" gives a path ending in ".zip".
        if (at >= 0) { ext = name[(at + 1)..]; name = name[..at]; }
        var p = name.Split(':');
        // Empty segments and extensions containing slashes are rejected so the result keeps the
        // group/artifact/version layout.
        if (p.Length < 3 || p.Any(string.IsNullOrEmpty) || ext.Length == 0 || ext.Contains('/') || ext.Contains('\\'))
            throw new LauncherException($"Bad maven coordinate {name}");
        var classifier = p.Length >= 4 ? "-" + p[3] : "";
        // E.g. "org.foo:bar:1.2:natives" maps to "org/foo/bar/1.2/bar-1.2-natives.jar".
        return $"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{p[1]}-{p[2]}{classifier}.{ext}";
    }

    /// <summary>Apply OS rules and explode native classifiers into concrete artifacts.</summary>
    public static List<ResolvedLibrary> SelectLibraries(VersionJson v, PlatformInfo platform,
        IReadOnlyDictionary<string, FabricLibraryHash>? fabricHashes = null)
    {
        var result = new List<ResolvedLibrary>();
        foreach (var lib in v.Libraries ?? [])
        {
            if (!Rules.IsAllowed(lib.Rules, platform)) continue;
            if (!Rules.NativeVariantMatches(lib.Name, platform)) continue;

            var artifact = lib.Downloads?.Artifact;
            // A coordinate whose classifier starts with "natives-" marks a native library even
            // without a natives map.
            var isNatives = lib.Name.Split(':').Length >= 4 && lib.Name.Split(':')[3].StartsWith("natives-");

            if (lib.Natives is not null && lib.Natives.TryGetValue(platform.Os, out var classifierTemplate))
            {
                // ${arch} becomes "32" only for x86 and "64" for every other architecture.
                var classifier = classifierTemplate.Replace("${arch}", platform.Arch == "x86" ? "32" : "64");
                // The classifier download replaces the main artifact; if it is not listed the
                // artifact becomes null and only the hash fallback can supply one.
                artifact = lib.Downloads?.Classifiers?.TryGetValue(classifier, out var a) == true ? a : null;
                isNatives = true;
            }
            // Fabric's profile lists some libs with only a name; build the artifact
            // from the library's url and its locked sha1.
            if (artifact is null && fabricHashes?.TryGetValue(lib.Name, out var hash) == true && hash.Url is not null && hash.Sha1 is not null)
            {
                var path = MavenPath(lib.Name);
                artifact = new Artifact(path, hash.Sha1, hash.Size ?? 0, hash.Url.TrimEnd('/') + "/" + path);
            }
            if (artifact is not null)
                result.Add(new ResolvedLibrary(lib.Name, artifact.Path ?? MavenPath(lib.Name), artifact, isNatives, lib.Extract?.Exclude ?? ["META-INF/"]));
        }
        return result;
    }
}
