namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 公式ソース許可リスト。
/// Minecraft 本体の取得元は Mojang 公式ホストのみ、ローダー（Fabric/NeoForge）はそれぞれの
/// 公式ホストのみ。それ以外の URL からのダウンロードを構造的に拒否する。
/// </summary>
public static class OfficialSources
{
    /// <summary>Mojang 公式ホスト。</summary>
    public static readonly IReadOnlySet<string> MojangHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "piston-meta.mojang.com",
        "piston-data.mojang.com",
        "launchermeta.mojang.com",
        "libraries.minecraft.net",
        "resources.download.minecraft.net",
    };

    /// <summary>ローダーの公式メタ／成果物ホスト。</summary>
    public static readonly IReadOnlySet<string> LoaderHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "maven.fabricmc.net",   // Fabric maven
        "meta.fabricmc.net",    // Fabric メタ API
        "maven.neoforged.net",  // NeoForge maven
    };

    /// <summary>Mojang 公式のバージョンマニフェスト。</summary>
    public const string VersionManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    /// <summary>アセット実体の Mojang 公式 CDN。</summary>
    public const string AssetBaseUrl = "https://resources.download.minecraft.net/";

    /// <summary>Mojang 公式 Java ランタイム index。</summary>
    public const string JavaRuntimeIndexUrl =
        "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    /// <summary>Fabric メタ API。</summary>
    public const string FabricMetaUrl = "https://meta.fabricmc.net/v2/";

    /// <summary>Mojang 公式ホスト上の URL なら true。URL は絶対 https 必須。</summary>
    public static bool IsMojang(string url)
        => System.Uri.TryCreate(url, System.UriKind.Absolute, out var u)
           && u.Scheme == System.Uri.UriSchemeHttps
           && MojangHosts.Contains(u.Host);

    /// <summary>ローダー公式ホスト上の URL なら true。URL は絶対 https 必須。</summary>
    public static bool IsLoader(string url)
        => System.Uri.TryCreate(url, System.UriKind.Absolute, out var u)
           && u.Scheme == System.Uri.UriSchemeHttps
           && LoaderHosts.Contains(u.Host);

    /// <summary>
    /// Mojang 公式ホスト上の URL であることを要求する。
    /// 公式以外なら <see cref="UnofficialSourceException"/>。
    /// </summary>
    public static string RequireMojang(string url, string what)
    {
        // The host must exactly equal a listed name, compared without regard to case, so
        // subdomains of a listed host are rejected. Only the scheme and host are checked, not the
        // port or path. Non-https, relative and unparseable URLs also fail.
        if (!IsMojang(url))
        {
            // The message shows only the host, never the full URL. Unparseable input shows
            // "(invalid url)".
            throw new UnofficialSourceException($"{what} is not on an official Mojang host: {HostOf(url)}");
        }

        // Returns the input unchanged so the call can wrap a URL inline.
        return url;
    }

    /// <summary>
    /// Mojang またはローダー公式ホスト（Fabric/NeoForge）上の URL を要求する。
    /// </summary>
    public static string RequireOfficial(string url, string what)
    {
        // Accepts either list. RequireMojang is the variant that also rejects Fabric and NeoForge
        // hosts.
        if (!IsMojang(url) && !IsLoader(url))
        {
            throw new UnofficialSourceException($"{what} is not on an official Mojang or loader host: {HostOf(url)}");
        }

        return url;
    }

    private static string HostOf(string url)
        => System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) ? u.Host : "(invalid url)";
}

/// <summary>公式ソース許可リスト違反。ゲーム実体を非公式ソースから取得しようとしたときに送出。</summary>
public sealed class UnofficialSourceException : LauncherException
{
    /// <summary>
    /// No inner exception is carried.
    /// </summary>
    public UnofficialSourceException(string message) : base(message, null)
    {
    }
}
