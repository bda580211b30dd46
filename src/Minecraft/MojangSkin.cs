/*
 * Fetches a player's skin as PNG bytes in two HTTP steps. It first reads the session profile for
 * the UUID, then base64-decodes its textures property into a nested JSON document and downloads
 * the skin URL found there. Both requests share one HttpClient with a 10 second timeout and a
 * fixed User-Agent. The exception types caught at the end yield null instead of propagating.
 */
using System.Text.Json;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 通过 Mojang Sessionserver 获取正版玩家皮肤的 PNG 字节。
/// 端点: https://sessionserver.mojang.com/session/minecraft/profile/{uuid}
/// profile.textures.SKIN.url 是 base64 解码后的 JSON 内字段，最终 URL 位于
/// https://textures.minecraft.net/texture/&lt;sha&gt;，可直接 HTTP GET 拿 PNG。
/// </summary>
public static class MojangSkin
{
    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    static MojangSkin()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelriVio-Launcher");
    }

    public static async Task<byte[]?> GetSkinPngAsync(string minecraftUuid, CancellationToken ct = default)
    {
        try
        {
            // The N format writes 32 hex digits with no hyphens, so dashed and undashed input give
            // the same request path.
            if (!Guid.TryParse(minecraftUuid, out var guid)) return null;
            using var resp = await Http.GetAsync(
                $"https://sessionserver.mojang.com/session/minecraft/profile/{guid:N}", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("properties", out var props)) return null;
            foreach (var p in props.EnumerateArray())
            {
                if (p.GetProperty("name").GetString() != "textures") continue;
                var b64 = p.GetProperty("value").GetString() ?? "";
                var raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                using var texDoc = JsonDocument.Parse(raw);
                if (!texDoc.RootElement.TryGetProperty("textures", out var tex) ||
                    !tex.TryGetProperty("SKIN", out var skin))
                    return null;
                var url = skin.GetProperty("url").GetString();
                if (url is null) return null;
                // The scheme is raised to https, and any host other than the textures host returns
                // null without a download.
                if (!Uri.TryCreate(url.Replace("http://", "https://", StringComparison.Ordinal), UriKind.Absolute, out var uri) ||
                    uri.Host != "textures.minecraft.net")
                    return null;
                var png = await Http.GetByteArrayAsync(uri, ct);
                // Bodies from 1 to 999,999 bytes are returned, and empty or larger ones give null.
                return png.Length is > 0 and < 1_000_000 ? png : null;
            }
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
