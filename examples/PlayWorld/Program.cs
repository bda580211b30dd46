// The library's example: what the launcher does when the player signs in and presses Play. It loads the
// settings, signs in to the backend with a login and password, lists the worlds and plays the one named,
// printing the Microsoft device code, each progress stage and, on failure, the line the player is shown.
// Against the stand-in (stubs/StandIn) it ends at the licence check: the stand-in's Microsoft profile does not
// own the game.
// Run: dotnet run --project examples/PlayWorld -- <settings.json> <login> <password> <world slug or name>
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Manifest;
using VelriVio.Launcher.Core.Minecraft;
using VelriVio.Launcher.Core.Settings;
using VelriVio.StandIn;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: PlayWorld <settings.json> <login> <password> <world slug or name>");
    return 2;
}
var (settingsFile, login, password, worldName) = (Path.GetFullPath(args[0]), args[1], args[2], args[3]);

var settings = LauncherSettings.Load(settingsFile, LauncherSettings.ResolveLanguage);
var backendUrl = BackendClient.NormalizeBase(settings.BackendUrl);
// The stand-in serves Microsoft's services and, through the router, the official content hosts at the root of
// the backend's host.
var standIn = new Uri(backendUrl, "/");
using var http = new HttpClient(new OfficialHostRouter(standIn));
var secrets = new MemorySecrets();
var backend = new BackendClient(new HttpClient(new OfficialHostRouter(standIn)) { BaseAddress = backendUrl },
    new SecretTokenStore(secrets, backendUrl), InstallDevice.HeaderFor(Path.GetDirectoryName(settingsFile)!));
var microsoft = new MicrosoftAuthService(http, secrets, MicrosoftServices.EndpointsAt(standIn));
var downloads = new DownloadManager(http, new DownloadOptions { Parallelism = settings.DownloadParallelism });
var play = new PlayOrchestrator(backend, ManifestVerifier.FromBase64(settings.PinnedKeys),
    new MinecraftInstaller(http, downloads, PlatformInfo.Current), downloads, microsoft, settings, PlatformInfo.Current);

try
{
    await backend.LoginAsync(login, password);
    var me = await backend.GetMeAsync();
    Console.WriteLine($"Signed in as {me.DisplayName}. Worlds:");
    var worlds = await backend.ListServersAsync();
    foreach (var w in worlds)
        Console.WriteLine($"  {w.Slug,-10} {w.DisplayName,-18} {ServerFacts.LoaderLabel(w)}, Minecraft {w.MinecraftVersion}, {w.Status}");
    var world = worlds.FirstOrDefault(w => w.Slug == worldName || w.DisplayName == worldName);
    if (world is null)
    {
        Console.Error.WriteLine($"No world named {worldName}.");
        return 2;
    }

    Console.WriteLine($"Playing {world.DisplayName}:");
    using var game = await play.PlayAsync(world, ShowDeviceCodeAsync, new StagePrinter(), CancellationToken.None);
    var exited = new TaskCompletionSource<int?>();
    GameExitWatch.Watch(game, code => exited.TrySetResult(code));
    Console.WriteLine($"The game exited with code {await exited.Task}.");
    return 0;
}
catch (Exception ex) when (PlayErrors.Describe(ex, settings.Language) is { } error)
{
    Console.WriteLine($"Play stopped [{error.Code}]: {error.Message}");
    return 1;
}

// The player reads the code and confirms it on the verification page in a browser; against the stand-in the
// example opens that page itself.
async Task ShowDeviceCodeAsync(DeviceCode code)
{
    Console.WriteLine("  " + code.Message);
    (await http.GetAsync($"{code.VerificationUri}?code={Uri.EscapeDataString(code.UserCode)}")).EnsureSuccessStatusCode();
}

/// <summary>The launcher hands in the OS secret store; the example keeps its secrets in memory.</summary>
sealed class MemorySecrets : ISecretStore
{
    private readonly Dictionary<string, string> _values = [];
    public string? Get(string key) => _values.GetValueOrDefault(key);
    public void Set(string key, string value) => _values[key] = value;
    public void Delete(string key) => _values.Remove(key);
}

/// <summary>Prints each progress stage once, as it begins.</summary>
sealed class StagePrinter : IProgress<PlayProgress>
{
    private readonly object _gate = new();
    private string? _stage;

    public void Report(PlayProgress value)
    {
        lock (_gate)
            if (value.Stage != _stage)
                Console.WriteLine("  " + (_stage = value.Stage));
    }
}
