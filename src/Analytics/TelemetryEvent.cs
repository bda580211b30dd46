using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriVio.Launcher.Core.Analytics
{
    //
    // A handed-over event as `Track` receives it: still outside the envelope, with `Props` as a
    // JSON object rather than a bare dictionary. `Name` has yet to be checked against the
    // catalogue; that is the client method's decision, not the constructor's.
    //
    public sealed record TelemetryEvent(string Name, JsonObject Props);
}
