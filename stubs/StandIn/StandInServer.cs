// Stand-in host: one ASP.NET Core minimal-API app on loopback that serves every section of the
// stand-in. Tests start it in-process on a free port; Program.cs starts it from the command line.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace VelriVio.StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private StandInServer()
    {
        Backend = new BackendApi();
        Microsoft = new MicrosoftServices(this);
        Content = new OfficialContent();
        Builds = new BuildsApi(this);
        Updates = new UpdatesApi(this);
    }

    public WebApplication App { get; private set; } = null!;

    /// <summary>http://127.0.0.1:port/ — the root every section is served under.</summary>
    public Uri BaseUri { get; private set; } = null!;

    /// <summary>Section 1: the backend API under api/v1/, and section 2: the website sign-in page.</summary>
    public BackendApi Backend { get; }

    /// <summary>Section 3: Microsoft, Xbox Live, XSTS and Minecraft services.</summary>
    public MicrosoftServices Microsoft { get; }

    /// <summary>Section 4: the official game-content hosts, under /&lt;host&gt;/&lt;path&gt;.</summary>
    public OfficialContent Content { get; }

    /// <summary>Section 1's build rows: signed build manifests, build files, launch authorizations, links.</summary>
    public BuildsApi Builds { get; }

    /// <summary>Section 5: the update feed, update documents and the launcher package.</summary>
    public UpdatesApi Updates { get; }

    /// <summary>The backend's base URL, as the launcher's <c>BackendUrl</c> setting takes it.</summary>
    public Uri BackendUrl => new(BaseUri, "api/v1/");

    /// <summary>Starts the stand-in on <paramref name="url"/> (loopback; port 0 picks a free one).</summary>
    public static async Task<StandInServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var server = new StandInServer { App = builder.Build() };
        server.Backend.Map(server.App);
        server.Microsoft.Map(server.App);
        server.Content.Map(server.App);
        server.Builds.Map(server.App);
        server.Updates.Map(server.App);
        await server.App.StartAsync();
        var address = server.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First().Replace("localhost", "127.0.0.1");
        server.BaseUri = new Uri(address.TrimEnd('/') + "/");
        return server;
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();
}
