// Stand-in routing for the official game-content hosts: an HttpMessageHandler that sends
// https://<official host>/<path> to the stand-in at <base>/<official host>/<path>, so the URLs in the data stay
// the official ones. The example and the tests build their HttpClient with it.
namespace VelriVio.StandIn;

/// <summary>Rewrites requests for <see cref="OfficialContent.Hosts"/> to the stand-in at
/// <paramref name="standIn"/> (e.g. <see cref="StandInServer.BaseUri"/>); every other URI passes through
/// unchanged.</summary>
public sealed class OfficialHostRouter(Uri standIn) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri is { Scheme: "https" } uri && OfficialContent.Hosts.Contains(uri.Host))
            request.RequestUri = new Uri(standIn, uri.Host + uri.PathAndQuery);
        return base.SendAsync(request, ct);
    }
}
