using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Minecraft;

// 注：VersionJson 是 Mojang version JSON 的反序列化记录
public sealed record VersionJson(
    string Id,
    string? InheritsFrom,
    string? Type,
    string? MainClass,
    Arguments? Arguments,
    string? MinecraftArguments,
    AssetIndexRef? AssetIndex,
    string? Assets,
    ClientDownloads? Downloads,
    List<Library> Libraries,
    JavaVersionRef? JavaVersion);

// 注：AssetObject 是 assets/indexes/<major>.json 中的单个资产条目
public sealed record AssetObject(string Hash, long Size);

// 注：AssetIndex 是完整的资产索引 JSON 反序列化记录
public sealed record AssetIndex(Dictionary<string, AssetObject> Objects);
