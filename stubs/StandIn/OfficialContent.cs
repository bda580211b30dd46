// Stand-in for the official game-content hosts (section 4): Mojang's piston-meta, piston-data, launchermeta,
// libraries and resources hosts, Fabric's meta and maven, NeoForge's maven. Each is served at
// /<host>/<path>; ContentBuilder generates the files, OfficialHostRouter sends the launcher's https requests here.
namespace VelriVio.StandIn;

public sealed class OfficialContent
{
    public const string MinecraftVersion = "1.21.1";
    public const string FabricLoaderVersion = "0.16.5";
    public const string NeoForgeVersion = "21.1.77";

    /// <summary>The hosts served here, as they appear in the official URLs.</summary>
    public static readonly IReadOnlySet<string> Hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "piston-meta.mojang.com", "piston-data.mojang.com", "launchermeta.mojang.com", "libraries.minecraft.net",
        "resources.download.minecraft.net", "meta.fabricmc.net", "maven.fabricmc.net", "maven.neoforged.net",
    };

    /// <summary>Every served file by its official URL (https://host/path). Built once per process, on first use,
    /// and shared by every stand-in started in it.</summary>
    public static Task<IReadOnlyDictionary<string, byte[]>> FilesAsync() => ContentBuilder.Files.Value;

    public void Map(WebApplication app)
    {
        foreach (var host in Hosts)
            app.MapGet("/" + host + "/{**path}", async (string path) =>
                (await FilesAsync()).TryGetValue($"https://{host}/{path}", out var bytes)
                    ? Results.Bytes(bytes, ContentType(path), enableRangeProcessing: true)
                    : Results.NotFound());
    }

    static string ContentType(string path) =>
        path.EndsWith(".json", StringComparison.Ordinal) || path.EndsWith("/json", StringComparison.Ordinal)
        || !path.Contains('.') ? "application/json"
        : path.EndsWith(".sha1", StringComparison.Ordinal) || path.EndsWith(".sha256", StringComparison.Ordinal) ? "text/plain"
        : "application/octet-stream";
}
