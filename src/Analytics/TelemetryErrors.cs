using System.Net.Sockets;
using System.Text.Json;
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Download;
using VelriVio.Launcher.Core.Launch;

namespace VelriVio.Launcher.Core.Analytics;

/// <summary>
/// Maps failures onto the fixed reason and error-class values the usage events accept, so no
/// exception text ever reaches an event.
/// </summary>
public static class TelemetryErrors
{
    /// <summary>
    /// One of the reasons <see cref="LauncherEvents.MsaLinkFail"/> lists. A cancellation counts as
    /// "cancelled" only when the caller's token was cancelled; otherwise it is an HTTP timeout and
    /// counts as "network".
    /// </summary>
    public static string MsaLinkFailReason(Exception ex, bool cancelled) => ex switch
    {
        OperationCanceledException when cancelled => "cancelled",
        // The user let the code run out without finishing sign-in.
        DeviceCodeExpiredException => "cancelled",
        MinecraftNotOwnedException => "no_license",
        MinecraftLinkMismatchException => "already_linked",
        BackendException be when be.Is("minecraft-link-exists") => "already_linked",
        // The Xbox Live, XSTS and Minecraft services chain.
        AuthException or MinecraftSignInRefusedException => "xbox_error",
        HttpRequestException or SocketException or TimeoutException or OperationCanceledException => "network",
        _ => "unknown",
    };

    /// <summary>
    /// One of <see cref="LauncherEvents.ErrorClasses"/> for a failed or cancelled download. The
    /// first match wins, so wrapped data errors are "corrupt" whatever their cause.
    /// </summary>
    public static string DownloadErrorClass(Exception? error, bool cancelled) => error switch
    {
        _ when cancelled => "cancelled",
        IntegrityException => "sha_mismatch",
        DownloadDataException or InvalidManifestException or JsonException => "corrupt",
        HttpRequestException { StatusCode: { } c } => (int)c switch
        {
            >= 500 => "http_5xx",
            >= 400 => "http_4xx",
            _ => "network",
        },
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "dns",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "tls",
        BackendException { Status: >= 500 } => "http_5xx",
        BackendException { Status: >= 400 } => "http_4xx",
        DownloadStalledException or TimeoutException or OperationCanceledException => "timeout",
        HttpRequestException or SocketException or HttpIOException => "network",
        UnauthorizedAccessException => "permission",
        IOException io when PlayErrors.IsDiskFull(io) => "disk_full",
        _ => "unknown",
    };

    /// <summary>The HTTP status the failure carries, if any.</summary>
    public static int? HttpStatus(Exception? error) => error switch
    {
        HttpRequestException { StatusCode: { } c } => (int)c,
        BackendException be => be.Status,
        _ => null,
    };
}
