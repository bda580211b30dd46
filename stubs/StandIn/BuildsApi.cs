// Stand-in for the backend's build rows: signed manifests, build files, launch authorizations, account links.
namespace VelriVio.StandIn;

public sealed class BuildsApi(StandInServer server)
{
    public void Map(WebApplication app)
    {
    }
}
