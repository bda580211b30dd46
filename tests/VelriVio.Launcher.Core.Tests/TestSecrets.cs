using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>The launcher's OS secret store, in memory.</summary>
public sealed class TestSecrets : ISecretStore
{
    readonly Dictionary<string, string> _values = [];

    public string? Get(string key) { lock (_values) return _values.GetValueOrDefault(key); }

    public void Set(string key, string value) { lock (_values) _values[key] = value; }

    public void Delete(string key) { lock (_values) _values.Remove(key); }

    /// <summary>The launcher's application-data folder (settings, logs) points at a temp folder for the whole
    /// test run, so no test writes into the real user profile.</summary>
    [ModuleInitializer]
    internal static void KeepOffUserProfile()
    {
        var dir = Directory.CreateTempSubdirectory("vv-appdata-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }
}

/// <summary>One stand-in per test class, started in-process on a free loopback port.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await StandInServer.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>A loopback base address where nothing listens, as a backend or feed that is offline.</summary>
    public static Uri ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>A backend client as the launcher builds it: its secret store, an HttpClient on BackendUrl, its
    /// device id.</summary>
    public BackendClient Backend(ISecretStore? secrets = null, string? device = null) =>
        new(new HttpClient { BaseAddress = Server.BackendUrl },
            new SecretTokenStore(secrets ?? new TestSecrets(), Server.BackendUrl), device ?? Guid.NewGuid().ToString("N"));

    /// <summary>A client signed in with a stand-in account's password.</summary>
    public async Task<BackendClient> SignedIn(string login, ISecretStore? secrets = null)
    {
        var client = Backend(secrets);
        await client.LoginAsync(login, Server.Backend.Account(login).Password);
        return client;
    }
}
