/*
 * Installs a NeoForge loader into a shared directory tree. It downloads the installer jar against
 * a SHA-256 that comes from a pin or from the Maven sidecar file, reads the install profile and
 * the version profile inside the jar, and checks that they agree. It then gathers the libraries
 * both profiles list, either over the network or by extracting them from the jar. Finally it runs
 * the client processors as Java processes. A stamp file holds the installer hash and the SHA-1 of
 * each generated data file, and processors are skipped while that stamp still checks out.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Installs NeoForge. The installer is an executable jar:
/// unlike a plain libraries zip, its processors must actually be *run* before the game works.
/// </summary>
public sealed class NeoForgeInstaller
{
    /// <summary>
    /// Matches placeholders such as {MINECRAFT_JAR}: uppercase letters and underscores in braces,
    /// with group 1 holding the key that ResolveArg looks up in the data table.
    /// </summary>
    private static readonly Regex TokenRx = new(@"\{([A-Z_]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Both members come from the version.json embedded in the installer, after CheckConsistency
    /// has accepted it.
    /// </summary>
    public sealed record Result(VersionJson Profile, string VersionId);

    // Written once a loader tree is complete, so a launch can tell a usable tree from a partial one.
    private sealed record Stamp(string Version, string InstallerSha256, Dictionary<string, string> Outputs);

    private readonly HttpClient _http;
    private readonly DownloadManager _downloads;
    private readonly PlatformInfo _platform;
    /// <summary>
    /// Runs each processor's java command; the constructor falls back to JavaProcessorRunner when
    /// no runner is supplied.
    /// </summary>
    private readonly IProcessorRunner _runner;

    public NeoForgeInstaller(HttpClient http, DownloadManager downloads, PlatformInfo platform,
                             IProcessorRunner? runner = null)
    {
        _http = http;
        _downloads = downloads;
        _platform = platform;
        _runner = runner ?? new JavaProcessorRunner();
    }

    /// <summary>
    /// Libraries are downloaded and extracted on every call, but the processors run only when
    /// StampValidAsync rejects the existing stamp, so a repeat call on a finished tree skips the
    /// patching.
    /// </summary>
    public async Task<Result> InstallAsync(string mcVersion, string loaderVersion, string? pinnedInstallerSha256,
        string sharedRoot, string vanillaClientJar, string javaPath, IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        if (!NeoForgeSources.IsValidVersion(loaderVersion))
            throw new InvalidManifestException($"Bad NeoForge version '{loaderVersion}'");

        var librariesDir = Path.Combine(sharedRoot, "libraries");
        var loaderDir = Path.Combine(sharedRoot, "loaders", $"neoforge-{loaderVersion}");
        // Each loader version gets its own directory for the installer, stamp and scratch files,
        // while libraries/ is shared by all of them.
        Directory.CreateDirectory(loaderDir);

        // The pin is trimmed and lowercased before the 64-hex-digit check; without a pin, the hash
        // published next to the installer on Maven is used instead.
        var sha256 = pinnedInstallerSha256?.Trim().ToLowerInvariant();
        if (sha256 is not null && !Regex.IsMatch(sha256, "^[0-9a-f]{64}$"))
            throw new InvalidManifestException("Bad NeoForge installer pin");

        var installerUrl = NeoForgeSources.InstallerUrl(loaderVersion);
        sha256 ??= await FetchMavenSha256Async(installerUrl, ct);

        var installerName = $"neoforge-{loaderVersion}-installer.jar";
        // The settled hash is passed as the installer item's expected SHA-256, and the size is
        // left unknown.
        await _downloads.DownloadAllAsync([new DownloadItem(installerUrl, installerName, null, sha256)],
            loaderDir, null, ct);
        var installerJar = Path.Combine(loaderDir, installerName);

        var (profile, profileJson) = ReadInstaller(installerJar);
        var version = JsonSerializer.Deserialize<VersionJson>(profileJson, Json.Options)
            ?? throw new LoaderInstallException("NeoForge version.json is empty");
        CheckConsistency(profile, version, mcVersion, loaderVersion);

        // Entries from version.json come first, so when both profiles name the same library,
        // DistinctBy keeps the version.json entry.
        var all = (version.Libraries ?? []).Concat(profile.Libraries ?? []).ToList();
        var network = new List<DownloadItem>();
        var fromInstaller = new List<string>();
        foreach (var library in all.DistinctBy(l => l.Name))
        {
            // Libraries whose rules exclude this platform are neither downloaded nor extracted.
            if (!Rules.IsAllowed(library.Rules, _platform)) continue;
            var artifact = library.Downloads?.Artifact;
            var path = artifact?.Path ?? VersionResolver.MavenPath(library.Name);
            if (artifact == null || string.IsNullOrEmpty(artifact.Url))
            {
                // Some installer-manifest entries carry no url - they ship inside the installer jar,
                // under maven/.
                fromInstaller.Add(path);
                continue;
            }
            // The host check runs on every entry before any network download starts, so one
            // library from another host aborts the whole batch.
            if (!IsOfficialLibraryHost(artifact.Url))
                throw new IntegrityException($"NeoForge library from an unexpected host: {library.Name}");
            network.Add(new DownloadItem(artifact.Url, path,
                artifact.Size > 0 ? artifact.Size : null, null, artifact.Sha1));
        }
        await _downloads.DownloadAllAsync(network, librariesDir, progress, ct);
        using (var zip = ZipFile.OpenRead(installerJar))
        foreach (var relative in fromInstaller)
        {
            // An entry missing from the jar is skipped here; a processor that needs it fails later
            // with a missing-jar error.
            var entry = zip.GetEntry("maven/" + relative);
            if (entry == null) continue;
            // ResolveUnder keeps the profile-supplied relative path inside libraries/.
            var dest = PathSafety.ResolveUnder(librariesDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }

        var stampPath = Path.Combine(loaderDir, "installed.json");
        // The stamp counts only if it names this loader version and installer hash and all its
        // recorded files still hash correctly.
        if (!await StampValidAsync(stampPath, loaderVersion, sha256, ct))
        {
            // Processors run in a scratch directory that is cleared before and after the run.
            var tmp = Path.Combine(loaderDir, "tmp");
            // Leftover scratch files from an interrupted run are cleared before the processors see
            // the directory.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true);
            Directory.CreateDirectory(tmp);
            try
            {
                var outputs = await RunProcessorsAsync(profile, installerJar, mcVersion, sharedRoot,
                    librariesDir, vanillaClientJar, javaPath, tmp, ct);
                // The stamp is written only after every processor succeeded and the patched jar
                // exists; any exception leaves no stamp, so the next call runs the processors
                // again.
                var stamp = new Stamp(loaderVersion, sha256, outputs);
                await File.WriteAllTextAsync(stampPath, JsonSerializer.Serialize(stamp, Json.Options), ct);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the install result or the
                // exception already in flight.
                try { Directory.Delete(tmp, recursive: true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // CheckConsistency has already required this id to equal "neoforge-" plus the loader
        // version.
        return new Result(version, version.Id);
    }

    private async Task<string> FetchMavenSha256Async(string url, CancellationToken ct)
    {
        // The sidecar is read from the installer URL with ".sha256" appended.
        var text = (await _http.GetStringAsync(url + ".sha256", ct)).Trim();
        // Only the first token before a space, tab or newline is kept, so "ab12…
        // neoforge-x-installer.jar" yields just the hash.
        var first = text.Split([' ', '\t', '\n'], 2)[0].ToLowerInvariant();
        if (!Regex.IsMatch(first, "^[0-9a-f]{64}$"))
            throw new IntegrityException("NeoForge maven returned a bad SHA-256 for the installer");
        return first;
    }

    /// <summary>Maven and Mojang's library CDN - the only hosts a modern NeoForge manifest names.</summary>
    public static bool IsOfficialLibraryHost(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
           u.Host is "maven.neoforged.net" or "libraries.minecraft.net";

    /// <summary>The installer jar's own manifest and the version profile it embeds, which must agree.</summary>
    public static (InstallProfile Profile, byte[] VersionJson) ReadInstaller(string installerJar)
    {
        // The profile must declare spec 1, and its Json field names the embedded version entry,
        // "/version.json" by default, with the leading slash removed to form the zip entry name.
        using var zip = ZipFile.OpenRead(installerJar);
        var profile = JsonSerializer.Deserialize<InstallProfile>(ReadEntry(zip, "install_profile.json"), Json.Options)
            ?? throw new LoaderInstallException("NeoForge install_profile.json is empty");
        if (profile.Spec != 1)
            throw new LoaderInstallException($"Unsupported NeoForge installer spec {profile.Spec}");
        var path = (profile.Json ?? "/version.json").TrimStart('/');
        return (profile, ReadEntry(zip, path));
    }

    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        // A missing entry throws instead of returning null, and the whole entry is read into
        // memory.
        using var stream = (zip.GetEntry(name)
            ?? throw new LoaderInstallException("NeoForge installer has no " + name)).Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static void CheckConsistency(InstallProfile profile, VersionJson version,
        string mcVersion, string loaderVersion)
    {
        // For loader "21.1.1" on Minecraft mcVersion, the profile must target mcVersion, the
        // version must inherit from it, its id must be "neoforge-21.1.1", and it needs a main
        // class.
        if (profile.Minecraft != mcVersion)
            throw new LoaderInstallException(
                $"NeoForge {loaderVersion} is for Minecraft {profile.Minecraft}, not {mcVersion}");
        if (version.InheritsFrom != mcVersion)
            throw new LoaderInstallException("NeoForge version.json inherits from another Minecraft version");
        if (version.Id != $"neoforge-{loaderVersion}")
            throw new LoaderInstallException("NeoForge version.json has an unexpected id");
        if (string.IsNullOrWhiteSpace(version.MainClass))
            throw new LoaderInstallException("NeoForge version.json has no main class");
    }

    private async Task<bool> StampValidAsync(string stampPath, string loaderVersion,
        string installerSha256, CancellationToken ct)
    {
        // Returns false on a missing or malformed stamp, a different version or installer hash, an
        // empty output table, or any recorded file that is absent or hashes differently.
        if (!File.Exists(stampPath)) return false;
        Stamp? stamp;
        try
        {
            stamp = JsonSerializer.Deserialize<Stamp>(await File.ReadAllBytesAsync(stampPath, ct), Json.Options);
        }
        catch (JsonException) { return false; }
        if (stamp is null || stamp.Version != loaderVersion || stamp.InstallerSha256 != installerSha256 ||
            stamp.Outputs.Count == 0)
            return false;
        foreach (var (file, sha1) in stamp.Outputs)
        {
            if (!File.Exists(file)) return false;
            if (!(await Sha1FileAsync(file, ct)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static async Task<string> Sha1FileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        // Returns the file's SHA-1 as lowercase hex, the form stored in stamps; comparisons
        // elsewhere ignore case.
        return Convert.ToHexString(await SHA1.HashDataAsync(fs, ct)).ToLowerInvariant();
    }

    /// <summary>Runs every applicable processor in order and returns what the tree now contains.</summary>
    private async Task<Dictionary<string, string>> RunProcessorsAsync(InstallProfile profile,
        string installerJar, string mcVersion, string sharedRoot, string librariesDir, string clientJar,
        string javaPath, string tmp, CancellationToken ct)
    {
        // The data table is built once and shared by every processor; building it also extracts
        // the installer's /path entries into tmp.
        var data = ResolveData(profile, installerJar, mcVersion, sharedRoot, librariesDir, clientJar, tmp);
        var generated = new Dictionary<string, string>(StringComparer.Ordinal);
        // Processors with no sides list, or one that includes "client", are kept; server-only
        // steps are dropped.
        var processors = (profile.Processors ?? []).Where(p => p.Sides == null || p.Sides.Contains("client"))
            .ToList();
        // The step counter also advances for skipped processors, so error messages give each
        // step's position among the client processors.
        var step = 0;

        foreach (var p in processors)
        {
            step++;
            var jar = LibraryPath(librariesDir, p.Jar);
            // The processor jar and each classpath coordinate must already be in libraries/;
            // nothing is fetched here.
            if (!File.Exists(jar)) throw new LoaderInstallException("Processor jar missing: " + p.Jar);
            var cp = new List<string> { jar };
            foreach (var coordinate in p.Classpath ?? [])
            {
                var path = LibraryPath(librariesDir, coordinate);
                if (!File.Exists(path)) throw new LoaderInstallException("Processor library missing: " + coordinate);
                cp.Add(path);
            }
            var main = ReadMainClass(jar) ?? throw new LoaderInstallException("Processor " + p.Jar + " has no Main-Class");

            // The classpath joins the processor jar and its libraries with the platform's
            // separator, followed by the Main-Class read from that jar and the resolved arguments.
            var args = new List<string> { "-cp", string.Join(_platform.ClasspathSeparator, cp), main };
            args.AddRange(p.Args.Select(a => ResolveArg(a, data, librariesDir)));

            // Each produced file carries a sha1 that proves the step already ran,
            // so an interrupted install resumes instead of redoing the patching.
            var outputs = (p.Outputs ?? new Dictionary<string, string>())
                .ToDictionary(kv => ResolveArg(kv.Key, data, librariesDir),
                              kv => ResolveArg(kv.Value, data, librariesDir).Trim('\''));
            // Output paths and hashes are resolved like arguments, with quotes stripped from the
            // hashes; the step is skipped only if it declares outputs and all of them already
            // match, so a step without outputs always runs.
            if (outputs.Count > 0 && await AllMatchAsync(outputs, ct)) continue;

            var log = new List<string>();
            var exit = await _runner.RunAsync(javaPath, args, tmp, line =>
            {
                // Up to 400 output lines are kept, under a lock, and only the last five go into a
                // failure message.
                lock (log) { if (log.Count < 400) log.Add(line); }
            }, ct);
            // A nonzero exit aborts the install with a message such as "step 3/7 failed (exit 1)".
            if (exit != 0)
                throw new LoaderInstallException(
                    $"NeoForge install step {step}/{processors.Count} failed (exit {exit}): " +
                    string.Join(" | ", log.TakeLast(5)));
            // After a successful run, each declared output must exist and match its SHA-1, or the
            // install fails.
            foreach (var (file, sha1) in outputs)
                if (!File.Exists(file) ||
                    !(await Sha1FileAsync(file, ct)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
                    throw new LoaderInstallException(
                        $"NeoForge install step {step} produced a bad file: {Path.GetFileName(file)}");
        }

        // The stamp records the checksum of every named data file that now exists under libraries/.
        foreach (var (key, path) in data)
            if (profile.Data?.ContainsKey(key) == true &&
                path.StartsWith(Path.GetFullPath(librariesDir), StringComparison.Ordinal) && File.Exists(path))
                generated[path] = await Sha1FileAsync(path, ct);

        // PATCHED is not one of the base keys, so it exists only if the profile's data table
        // defines it.
        var patched = data.GetValueOrDefault("PATCHED");
        if (patched == null || !File.Exists(patched))
            throw new LoaderInstallException("NeoForge installer did not produce the patched client jar");
        // The map goes from full path to SHA-1 and becomes the stamp's Outputs; tmp files are left
        // out because they are not under libraries/.
        return generated;
    }

    private static async Task<bool> AllMatchAsync(Dictionary<string, string> outputs, CancellationToken ct)
    {
        // With no outputs this loop never runs and the method returns true, which is why the
        // caller also requires a nonzero count.
        foreach (var (file, sha1) in outputs)
            if (!File.Exists(file) || !(await Sha1FileAsync(file, ct)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>
    /// Resolves install_profile.json's data table: literals pass through, `/path` entries are unpacked
    /// from the installer jar, `[maven:coord]` are library paths.
    /// </summary>
    public static Dictionary<string, string> ResolveData(InstallProfile profile, string installerJar,
        string mcVersion, string sharedRoot, string librariesDir, string clientJar, string tmp)
    {
        // These built-in keys come first, so a profile entry with the same key replaces them.
        var data = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SIDE"] = "client",
            ["MINECRAFT_JAR"] = Path.GetFullPath(clientJar),
            ["MINECRAFT_VERSION"] = mcVersion,
            ["ROOT"] = Path.GetFullPath(sharedRoot),
            ["INSTALLER"] = Path.GetFullPath(installerJar),
            ["LIBRARY_DIR"] = Path.GetFullPath(librariesDir),
        };
        using var zip = ZipFile.OpenRead(installerJar);
        foreach (var (key, spec) in profile.Data ?? [])
        {
            // Only the client value is used; an entry without one leaves its key unset, and
            // ResolveArg throws if a processor refers to it.
            var raw = spec.Client;
            if (raw == null) continue;
            // "[coord]" becomes a library path, "'text'" loses its quotes, "/path" is extracted
            // from the installer into tmp, and anything else is kept as written.
            if (raw.StartsWith('[') && raw.EndsWith(']'))
                data[key] = LibraryPath(librariesDir, raw[1..^1]);
            else if (raw.StartsWith('\'') && raw.EndsWith('\''))
                data[key] = raw[1..^1];
            else if (raw.StartsWith('/'))
            {
                var entry = zip.GetEntry(raw.TrimStart('/'));
                if (entry == null) throw new LoaderInstallException("NeoForge installer has no " + raw);
                // Extracted data lands under the scratch directory, so it is deleted once the
                // processors finish.
                var dest = PathSafety.ResolveUnder(tmp, raw.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
                data[key] = dest;
            }
            else data[key] = raw;
        }
        return data;
    }

    /// <summary>
    /// A whole-argument "[coord]" or quoted literal is returned without token expansion; otherwise
    /// every {KEY} is substituted, so "{ROOT}/mods" becomes the full shared root followed by
    /// "/mods".
    /// </summary>
    public static string ResolveArg(string arg, IReadOnlyDictionary<string, string> data, string librariesDir)
    {
        if (arg.StartsWith('[') && arg.EndsWith(']'))
            return LibraryPath(librariesDir, arg[1..^1]);
        // The length check keeps a lone quote character from counting as a quoted literal.
        if (arg.Length >= 2 && arg.StartsWith('\'') && arg.EndsWith('\''))
            return arg[1..^1];
        return TokenRx.Replace(arg, m =>
        {
            // An unknown key throws rather than passing the raw placeholder to the processor.
            if (!data.TryGetValue(m.Groups[1].Value, out var value))
                throw new LoaderInstallException("NeoForge installer uses an unknown variable " + m.Value);
            return value;
        });
    }

    public static string LibraryPath(string librariesDir, string coordinate)
        => PathSafety.ResolveUnder(Path.GetFullPath(librariesDir), VersionResolver.MavenPath(coordinate));

    /// <summary>
    /// Returns the value of the first manifest line that starts with "Main-Class:", or null when
    /// the jar has no manifest or no such line.
    /// </summary>
    public static string? ReadMainClass(string jar)
    {
        using var zip = ZipFile.OpenRead(jar);
        var manifest = zip.GetEntry("META-INF/MANIFEST.MF");
        if (manifest == null) return null;
        using var reader = new StreamReader(manifest.Open());
        string? line;
        while ((line = reader.ReadLine()) != null)
            if (line.StartsWith("Main-Class:", StringComparison.Ordinal))
                return line["Main-Class:".Length..].Trim();
        return null;
    }
}
