using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Auth;

// 设备码登录数据。
public sealed record DeviceCode(
    [property: JsonPropertyName("user_code")] string UserCode,
    [property: JsonPropertyName("device_code")] string DeviceCodeValue,
    [property: JsonPropertyName("verification_uri")] string VerificationUri,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("interval")] int Interval,
    [property: JsonPropertyName("message")] string Message)
{
    // 服务端下发的验证地址必须是 https、可用时才交给浏览器；打开前再校验一次。
    public Uri? BrowserUri =>
        Uri.TryCreate(VerificationUri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            ? u : null;
}
