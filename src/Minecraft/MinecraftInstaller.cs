/*
 * Plans and performs a Minecraft install under one shared root directory. PlanAsync resolves the
 * vanilla version metadata, plus a merged Fabric profile when asked. It also fetches and
 * hash-checks the Java runtime manifest and the asset index, then builds four named download
 * stages: client, java, libraries and assets. InstallAsync runs that plan in order: the client
 * jar, the Java runtime, then for NeoForge a loader install that replaces the library list, then
 * libraries with native extraction, then the asset index and asset objects. It returns a classpath
 * that ends with the launch jar.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Installs a complete Minecraft instance under the shared root:
/// versions/&lt;id&gt;/&lt;id&gt;.jar, libraries/, assets/ . The shared extracted-natives dir
/// keyed by version id is reused across instances.
/// </summary>
public sealed class MinecraftInstaller
{
    readonly HttpClient _http;
    readonly DownloadManager _downloads;
    readonly PlatformInfo _platform;
    /// <summary>
    /// Built in the constructor from the same HttpClient, so all metadata requests share one
    /// client.
    /// </summary>
    readonly VersionResolver _resolver;

    /// <summary>
    /// The libraries and assets stage names also serve as the subdirectory names under sharedRoot,
    /// so changing them moves those directories.
    /// </summary>
    public const string StageClient = "client";
    public const string StageJava = "java";
    public const string StageLoader = "loader";
    public const string StageLibraries = "libraries";
    public const string StageAssets = "assets";

    public MinecraftInstaller(HttpClient http, DownloadManager downloads, PlatformInfo platform)
    {
        _http = http; _downloads = downloads; _platform = platform;
        _resolver = new VersionResolver(_http);
    }

    /// <summary>
    /// Maps the flag to a "vanilla" or "fabric" spec and passes fabricLoader through even for
    /// vanilla, where PlanAsync ignores it; the spec's last field is null.
    /// </summary>
    public Task<InstallResult> InstallAsync(string mcVersion, string fabricLoader, bool useFabric,
        string sharedRoot, IProgress<(string Stage, DownloadProgress P)>? progress = null,
        CancellationToken ct = default) =>
        InstallAsync(new(mcVersion, useFabric ? "fabric" : "vanilla", fabricLoader, null), sharedRoot, progress, ct);

    /// <summary>
    /// Init-only and may be null; its only use in this class is being handed to NeoForgeInstaller
    /// during a NeoForge install.
    /// </summary>
    public IProcessorRunner? ProcessorRunner { get; init; }

    /// <summary>
    /// Fetches metadata but downloads no artifacts. "neoforge" passes the check yet is planned
    /// exactly like vanilla here, because NeoForge libraries are only known after InstallAsync runs
    /// the loader installer.
    /// </summary>
    public async Task<MinecraftPlan> PlanAsync(LoaderSpec spec, string sharedRoot, CancellationToken ct = default)
    {
        var mcVersion = spec.MinecraftVersion;
        if (spec.Loader is not ("vanilla" or "fabric" or "neoforge"))
            throw new InvalidManifestException("Unsupported loader '" + spec.Loader + "'");
        var vanilla = await _resolver.GetVanillaAsync(mcVersion, ct);
        var version = vanilla;
        Dictionary<string, FabricLibraryHash>? fabricHashes = null;
        if (spec.Loader == "fabric")
        {
            var (profile, hashes) = await _resolver.GetFabricProfileAsync(mcVersion, spec.LoaderVersion, ct);
            version = VersionResolver.Merge(vanilla, profile);
            // Keyed by library name for SelectLibraries; ToDictionary throws if the Fabric
            // response lists a name twice.
            fabricHashes = hashes.ToDictionary(h => h.Name, h => h);
        }

        var librariesDir = Path.Combine(sharedRoot, StageLibraries);
        var assetsDir = Path.Combine(sharedRoot, StageAssets);
        // Keyed by the vanilla id even for Fabric, so every loader on one Minecraft version shares
        // a single client jar.
        var versionsDir = Path.Combine(sharedRoot, "versions", vanilla.Id);
        var clientArt = vanilla.Downloads?.Client ?? throw new LauncherException("Version has no client download");
        var clientItem = new DownloadItem(
            OfficialSources.RequireMojang(clientArt.Url, "Client jar"),
            vanilla.Id + ".jar", clientArt.Size, Sha1: clientArt.Sha1);
        var libs = VersionResolver.SelectLibraries(version, _platform, fabricHashes);
        var libItems = LibraryItems(libs, vanilla);

        // A version JSON without a javaVersion block falls back to the "jre-legacy" runtime
        // component.
        var javaComponent = vanilla.JavaVersion?.Component ?? "jre-legacy";
        var javaDir = Path.Combine(sharedRoot, "runtime", javaComponent, _platform.JavaRuntimePlatform);
        var javaManifest = await GetJavaManifestAsync(javaComponent, ct);
        var javaItems = JavaItems(javaManifest);

        // The vanilla asset index wins over the merged one; the merged version is only consulted
        // when vanilla has none.
        var idx = vanilla.AssetIndex ?? version.AssetIndex
                  ?? throw new LauncherException("Version has no asset index");
        var indexBytes = await GetAssetIndexAsync(idx, assetsDir, ct);
        var assetIndex = JsonSerializer.Deserialize<AssetIndex>(indexBytes, Json.Options)
            ?? throw new LauncherException("Empty asset index");
        // Several asset names can map to one object, so entries are deduplicated by hash. A hash
        // starting "a1" is fetched from base + "a1/" + hash and stored at objects/a1/<hash>.
        // AssetPrefix runs in the URL expression first, so a malformed hash throws before the
        // [..2] slice.
        var assetItems = assetIndex.Objects.Values.DistinctBy(o => o.Hash).Select(o =>
            new DownloadItem(OfficialSources.AssetBaseUrl + AssetPrefix(o.Hash) + "/" + o.Hash,
                "objects/" + o.Hash[..2] + "/" + o.Hash, o.Size, Sha1: o.Hash)).ToList();

        // The array order matches the order InstallAsync downloads the stages in.
        var downloads = new[]
        {
            new PlannedDownload(StageClient, versionsDir, [clientItem]),
            new PlannedDownload(StageJava, javaDir, javaItems),
            new PlannedDownload(StageLibraries, librariesDir, libItems),
            new PlannedDownload(StageAssets, assetsDir, assetItems)
        };
        return new MinecraftPlan(vanilla, version, fabricHashes, Path.Combine(versionsDir, vanilla.Id + ".jar"), idx,
            indexBytes, assetsDir, javaComponent, javaDir, javaManifest, libs, downloads);
    }

    static string AssetPrefix(string hash)
    {
        // A SHA-1 hex digest is exactly 40 hex characters; anything else is treated as a corrupt
        // index rather than used to build a path.
        if (hash.Length != 40 || !hash.All(Uri.IsHexDigit)) throw new IntegrityException("Asset index has a malformed hash");
        return hash[..2];
    }

    static List<DownloadItem> LibraryItems(IEnumerable<ResolvedLibrary> libs, VersionJson vanilla)
    {
        // Libraries that appear in the vanilla version must come from a Mojang URL, while
        // loader-added ones need only pass RequireOfficial. An empty URL is kept as is, a
        // non-positive size becomes null, and DistinctBy keeps the first item for each relative
        // path.
        var vanillaNames = (vanilla.Libraries ?? []).Select(l => l.Name).ToHashSet(StringComparer.Ordinal);
        return libs.Select(l => new DownloadItem(
            string.IsNullOrEmpty(l.Artifact.Url) ? l.Artifact.Url
            : vanillaNames.Contains(l.Name)
                ? OfficialSources.RequireMojang(l.Artifact.Url, "Library " + l.Name)
                : OfficialSources.RequireOfficial(l.Artifact.Url, "Library " + l.Name),
            l.Path, l.Artifact.Size > 0 ? l.Artifact.Size : null, Sha1: l.Artifact.Sha1))
            .DistinctBy(i => i.RelativePath).ToList();
    }

    /// <summary>
    /// Only entries of type "file" that have a raw download become items, each placed at its
    /// manifest key relative to the runtime dir.
    /// </summary>
    static List<DownloadItem> JavaItems(JavaRuntimeManifest manifest) =>
        manifest.Files.Where(f => f.Value.Type == "file" && f.Value.Downloads?.Raw is not null)
            .Select(f => new DownloadItem(
                OfficialSources.RequireMojang(f.Value.Downloads!.Raw!.Url, "Java runtime file"),
                f.Key, f.Value.Downloads.Raw.Size, Sha1: f.Value.Downloads.Raw.Sha1)).ToList();

    /// <summary>
    /// Reuses indexes/&lt;id&gt;.json when its SHA-1 matches and otherwise downloads and verifies
    /// it. It never writes the file; WriteAssetIndexAsync does that during install.
    /// </summary>
    async Task<byte[]> GetAssetIndexAsync(AssetIndexRef idx, string assetsDir, CancellationToken ct)
    {
        var idxFile = PathSafety.ResolveUnder(assetsDir, "indexes/" + idx.Id + ".json");
        if (File.Exists(idxFile))
        {
            var cached = await File.ReadAllBytesAsync(idxFile, ct);
            if (Hashes.Sha1Hex(cached).Equals(idx.Sha1, StringComparison.OrdinalIgnoreCase)) return cached;
        }
        var bytes = await _http.GetByteArrayAsync(OfficialSources.RequireMojang(idx.Url, "Asset index"), ct);
        if (!Hashes.Sha1Hex(bytes).Equals(idx.Sha1, StringComparison.OrdinalIgnoreCase))
            throw new IntegrityException("Asset index hash mismatch");
        return bytes;
    }

    async Task<JavaRuntimeManifest> GetJavaManifestAsync(string component, CancellationToken ct)
    {
        // The index is shaped platform → component → array of builds; only the first build's
        // manifest is used, and its bytes must match the listed SHA-1 before parsing.
        using var all = await _http.GetFromJsonAsync<JsonDocument>(OfficialSources.JavaRuntimeIndexUrl, ct)
            ?? throw new LauncherException("Empty Java runtime index");
        var platform = _platform.JavaRuntimePlatform;
        if (!all.RootElement.TryGetProperty(platform, out var platformNode)
            || !platformNode.TryGetProperty(component, out var entries) || entries.GetArrayLength() == 0)
            throw new LauncherException("Mojang has no Java runtime '" + component + "' for " + platform);
        var entry = entries[0].GetProperty("manifest");
        var mUrl = OfficialSources.RequireMojang(entry.GetProperty("url").GetString()!, "Java runtime manifest");
        var mSha1 = entry.GetProperty("sha1").GetString()!;
        var bytes = await _http.GetByteArrayAsync(mUrl, ct);
        if (!Hashes.Sha1Hex(bytes).Equals(mSha1, StringComparison.OrdinalIgnoreCase))
            throw new IntegrityException("Java runtime manifest hash mismatch");
        return JsonSerializer.Deserialize<JavaRuntimeManifest>(bytes, Json.Options)!;
    }

    public async Task<InstallResult> InstallAsync(LoaderSpec spec, string sharedRoot,
        IProgress<(string Stage, DownloadProgress P)>? progress = null, CancellationToken ct = default)
    {
        var mcVersion = spec.MinecraftVersion;
        if (spec.Loader is not ("vanilla" or "fabric" or "neoforge"))
            throw new InvalidManifestException("Unsupported loader '" + spec.Loader + "'");
        var plan = await PlanAsync(spec, sharedRoot, ct);
        // When an ambient download session exists, every planned item is registered up front,
        // before any stage starts downloading.
        if (DownloadSession.Current is { } session)
            foreach (var download in plan.Downloads) session.Plan(download.Items, download.BaseDir);
        var vanilla = plan.Vanilla;
        var version = plan.Version;
        var librariesDir = Path.Combine(sharedRoot, StageLibraries);
        var assetsDir = plan.AssetsDir;

        // client jar -> versions/<id>/<id>.jar
        var clientStage = plan.Stage(StageClient);
        // The client jar comes first because NeoForge processors read and patch it later in this
        // method.
        await _downloads.DownloadAllAsync(clientStage.Items, clientStage.BaseDir,
            stage(StageClient), ct);
        var clientJar = plan.ClientJar;

        // Java is installed before the loader step because the NeoForge installer runs with this
        // runtime, switched to its console binary.
        var javaPath = await InstallJavaAsync(plan, stage(StageJava), ct);

        // loader processors operate on clientJar.
        var launchJar = clientJar;
        var libItems = plan.Stage(StageLibraries).Items;
        var libs = plan.Libraries;
        if (spec.Loader == "neoforge")
        {
            if (string.IsNullOrWhiteSpace(spec.LoaderVersion)) throw new InvalidManifestException("NeoForge build has no loader version");
            var neo = new NeoForgeInstaller(_http, _downloads, _platform, ProcessorRunner);
            var patched = await neo.InstallAsync(mcVersion, spec.LoaderVersion!,
                spec.LoaderInstallerSha256, sharedRoot, clientJar,
                ToConsoleJava(javaPath), stage(StageLoader), ct);
            // The NeoForge profile replaces the libraries chosen during planning, without Fabric
            // hashes, so the library stage items are rebuilt from it.
            version = VersionResolver.Merge(vanilla, patched.Profile);
            libs = VersionResolver.SelectLibraries(version, _platform, null);
            libItems = LibraryItems(libs, vanilla);
            var launchableDir = Path.Combine(sharedRoot, "versions", patched.VersionId);
            Directory.CreateDirectory(launchableDir);
            launchJar = Path.Combine(launchableDir, patched.VersionId + ".jar");
            // Copies only when the launch jar is missing or differs in size, writing to .tmp first
            // so an interrupted copy never sits at the final name.
            if (!File.Exists(launchJar) || new FileInfo(launchJar).Length != new FileInfo(clientJar).Length)
            {
                File.Copy(clientJar, launchJar + ".tmp", true);
                File.Move(launchJar + ".tmp", launchJar, true);
            }
        }

        // libraries + natives
        await _downloads.DownloadAllAsync(libItems, librariesDir, stage(StageLibraries), ct);
        // Keyed by the final version id plus OS and architecture, so for NeoForge this is the
        // patched version's id, not the vanilla one.
        var nativesDir = Path.Combine(sharedRoot, "natives", $"{version.Id}-{_platform.Os}-{_platform.Arch}");
        Directory.CreateDirectory(nativesDir);
        // Extraction reads the downloaded jars, so it must follow the library download.
        foreach (var lib in libs.Where(l => l.IsNative))
            ExtractNatives(Path.Combine(librariesDir, lib.Path.Replace('/', Path.DirectorySeparatorChar)),
                nativesDir, lib.ExtractExclude);

        // assets
        var assetIndexStage = stage(StageAssets);
        // The index file is written before the object downloads; stage() was already called above,
        // so the session has entered the assets stage by then.
        await WriteAssetIndexAsync(plan, ct);
        var assetStage = plan.Stage(StageAssets);
        await _downloads.DownloadAllAsync(assetStage.Items, assetStage.BaseDir,
            assetIndexStage, ct);

        // Library paths are deduplicated, and the launch jar is appended last.
        var classpath = libs.Select(lib => Path.Combine(librariesDir, lib.Path.Replace('/', Path.DirectorySeparatorChar)))
            .Distinct().ToList();
        classpath.Add(launchJar);

        // Returns the vanilla client jar path; the NeoForge launch jar appears only as the last
        // classpath entry.
        return new InstallResult(version, javaPath, clientJar, classpath, nativesDir, assetsDir, librariesDir);

        // Each call enters the named stage in the ambient session and returns a progress sink that
        // tags each report with that stage name.
        IProgress<DownloadProgress> stage(string name)
        {
            DownloadSession.Current?.EnterStage(name);
            return new Progress<DownloadProgress>(p => progress?.Report((name, p)));
        }
    }

    static async Task WriteAssetIndexAsync(MinecraftPlan plan, CancellationToken ct)
    {
        var idxFile = PathSafety.ResolveUnder(plan.AssetsDir,
            "indexes/" + plan.AssetIndex.Id + ".json");
        // The length is compared first so that a file of the wrong size is rewritten without being
        // read and hashed.
        var cachedMatches = File.Exists(idxFile) && new FileInfo(idxFile).Length == plan.AssetIndexJson.Length;
        if (cachedMatches)
            cachedMatches = Hashes.Sha1Hex(await File.ReadAllBytesAsync(idxFile, ct))
                .Equals(plan.AssetIndex.Sha1, StringComparison.OrdinalIgnoreCase);
        if (cachedMatches) return;
        Directory.CreateDirectory(Path.GetDirectoryName(idxFile)!);
        // Written to .tmp and then moved over the target, so readers never see a half-written
        // index.
        await File.WriteAllBytesAsync(idxFile + ".tmp", plan.AssetIndexJson, ct);
        File.Move(idxFile + ".tmp", idxFile, overwrite: true);
    }

    /// <summary>
    /// javaw/javaw.exe has no console window, so launch the sibling console java instead.
    /// </summary>
    public static string ToConsoleJava(string javaPath)
    {
        // Paths not ending in javaw.exe are returned unchanged, and if no java.exe sits beside
        // javaw.exe the original path is kept.
        if (!javaPath.EndsWith("javaw.exe", StringComparison.OrdinalIgnoreCase)) return javaPath;
        var console = Path.Combine(Path.GetDirectoryName(javaPath)!, "java.exe");
        return File.Exists(console) ? console : javaPath;
    }

    /// <summary>Install Mojang's Java runtime into runtimeRoot/&lt;component&gt;/&lt;platform&gt;.</summary>
    public async Task<string> InstallJavaAsync(string component, string runtimeRoot,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Public entry for installing a runtime outside a plan; it fetches and verifies the
        // manifest itself, then installs into runtimeRoot/<component>/<platform>.
        var manifest = await GetJavaManifestAsync(component, ct);
        return await InstallJavaAsync(manifest,
            Path.Combine(runtimeRoot, component, _platform.JavaRuntimePlatform), progress, ct);
    }

    Task<string> InstallJavaAsync(MinecraftPlan plan, IProgress<DownloadProgress>? progress,
        CancellationToken ct) => InstallJavaAsync(plan.JavaManifest, plan.JavaDir, progress, ct);

    async Task<string> InstallJavaAsync(JavaRuntimeManifest manifest, string dir,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        // The same file filter as JavaItems, kept here so executable bits can be set after the
        // download.
        var files = manifest.Files.Where(f => f.Value.Type == "file" && f.Value.Downloads?.Raw is not null).ToList();
        await _downloads.DownloadAllAsync(JavaItems(manifest), dir, progress, ct);
        foreach (var dirEntry in manifest.Files.Where(f => f.Value.Type == "directory"))
            Directory.CreateDirectory(PathSafety.ResolveUnder(dir, dirEntry.Key));

        if (!OperatingSystem.IsWindows())
        {
            // Sets mode 0755 on files the manifest marks executable; Windows skips this and the
            // link step.
            foreach (var f in files.Where(f => f.Value.Executable))
                File.SetUnixFileMode(PathSafety.ResolveUnder(dir, f.Key),
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            foreach (var link in manifest.Files.Where(f => f.Value.Type == "link" && f.Value.Target is not null))
            {
                var linkPath = PathSafety.ResolveUnder(dir, link.Key);
                // The target is resolved relative to the link's own directory. For example,
                // "bin/x" → "../lib/y" stays inside, but a target reaching above dir throws. An
                // existing file or directory at the link path is left untouched.
                var target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(linkPath)!, link.Value.Target!));
                if (!target.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new UnsafePathException("Runtime link escapes runtime dir: " + link.Key);
                if (!File.Exists(linkPath) && !Directory.Exists(linkPath))
                    File.CreateSymbolicLink(linkPath, link.Value.Target!);
            }
        }

        // Windows resolves to javaw.exe, which has no console; ToConsoleJava swaps it for java.exe
        // where a console is needed.
        var relativeJava = _platform.Os switch
        {
            "windows" => "bin/javaw.exe",
            "osx" => "jre.bundle/Contents/Home/bin/java",
            _ => "bin/java"
        };
        var javaExe = PathSafety.ResolveUnder(dir, relativeJava);
        if (!File.Exists(javaExe))
            throw new LauncherException("Java executable missing after install: " + relativeJava);
        return javaExe;
    }

    public static void ExtractNatives(string jarPath, string destDir, IEnumerable<string> exclude)
    {
        // Flattens the jar: only each entry's file name is kept, so entries in different folders
        // with the same name land on one file. An existing file of equal length is skipped, and
        // entries whose full name starts with any exclude prefix are ignored.
        using var zip = System.IO.Compression.ZipFile.OpenRead(jarPath);
        foreach (var entry in zip.Entries)
        {
            if (entry.FullName.EndsWith('/') || exclude.Any(x => entry.FullName.StartsWith(x, StringComparison.Ordinal)))
                continue;
            var name = Path.GetFileName(entry.FullName);
            if (string.IsNullOrEmpty(name)) continue;
            var dest = Path.Combine(destDir, name);
            if (File.Exists(dest) && new FileInfo(dest).Length == entry.Length) continue;
            entry.ExtractToFile(dest, overwrite: true);
        }
    }
}
