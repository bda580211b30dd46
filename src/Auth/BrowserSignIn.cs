/*
 * Runs the local half of a PKCE browser sign-in, where a one-shot HTTP listener on a random
 * loopback port receives the browser redirect that carries an authorization code. A caller
 * constructs BrowserSignIn, which creates or takes a PkcePair and starts listening. The caller
 * then opens AuthorizeUri in a browser, awaits WaitForCodeAsync, and disposes the object to free
 * the port. Each accepted connection is read up to its header end and checked for a GET to
 * /callback with the matching state. It is answered with a small HTML page and either yields the
 * code, signals cancellation, or is ignored while waiting continues.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VelriVio.Launcher.Core.Auth;

// PKCE 的 verifier / challenge 以及用于校验回调的 state。
public sealed record PkcePair(string Verifier, string Challenge, string State)
{
    public static PkcePair Create()
    {
        // verifier：32 字节随机 → base64url（无填充），落在 RFC 7636 要求的 43–128 字节范围内
        var verifier = B64Url(RandomNumberGenerator.GetBytes(32));
        // State comes from its own 32 random bytes, independent of the verifier, and HandleAsync
        // later compares it with the callback's state parameter.
        return new PkcePair(verifier, ChallengeOf(verifier), B64Url(RandomNumberGenerator.GetBytes(32)));
    }

    /// <summary>
    /// This is the S256 challenge, the base64url of SHA-256 over the verifier's bytes; ASCII is
    /// enough because base64url output contains only ASCII.
    /// </summary>
    public static string ChallengeOf(string verifier) =>
        B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// 32 bytes encode to 44 base64 characters with one '=' pad, so B64Url yields 43 characters.
    /// </summary>
    public static string B64Url(byte[] b) => Convert.ToBase64String(b)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

// 浏览器授权的一次性本机回环回调服务；Dispose 时释放端口。
public sealed class BrowserSignIn : IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Caps how much of one request is read; anything past this is never looked at, since only the
    /// request line is used.
    /// </summary>
    private const int MaxRequestBytes = 8 * 1024;

    public PkcePair Pkce { get; }
    public int Port { get; }
    private readonly TcpListener _listener;

    public BrowserSignIn(PkcePair? pkce = null)
    {
        Pkce = pkce ?? PkcePair.Create();
        // Port 0 lets the operating system choose a free loopback port, and it is read back once
        // the listener has started.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public Uri AuthorizeUri(string siteUrl, string lang)
    {
        var site = siteUrl.TrimEnd('/');
        // Challenge and state are base64url and need no escaping here, while lang is escaped
        // because it is free text.
        var uri = new Uri($"{site}/launcher/sign-in" +
            $"?challenge={Pkce.Challenge}&state={Pkce.State}&redirect_port={Port}" +
            $"&lang={Uri.EscapeDataString(lang)}");
        // The check is made on the finished URI, so plain http is accepted only for a loopback
        // host.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new LauncherException("Site URL must use HTTPS", null);
        return uri;
    }

    public sealed record Pages(
        string DoneTitle, string DoneBody, string CancelTitle, string CancelBody, string ErrorTitle);
    private sealed record Outcome(string? Code, bool Cancelled);

    public async Task<string> WaitForCodeAsync(
        Pages pages, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers the whole wait across every ignored connection, not each connection
        // separately.
        cts.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync(cts.Token);
                var outcome = await HandleAsync(client, pages, cts.Token);
                if (outcome is null) continue; // favicon、探测或参数不匹配，继续等合法回调
                // Code is non-null here because HandleAsync only builds a non-cancelled Outcome
                // after checking that the code is non-empty.
                return !outcome.Cancelled
                    ? outcome.Code!
                    : throw new BrowserSignInCancelledException();
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation from the caller's own token is rethrown unchanged, and only the linked
            // timeout is turned into this exception.
            throw new BrowserSignInTimeoutException();
        }
    }

    private async Task<Outcome?> HandleAsync(TcpClient client, Pages pages, CancellationToken ct)
    {
        client.ReceiveTimeout = 5000;
        client.SendTimeout = 5000;
        var stream = client.GetStream();
        string? target;
        try
        {
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each connection gets 10 seconds to send its request, so one stalled client cannot
            // hold the loop until the overall timeout.
            readCts.CancelAfter(TimeSpan.FromSeconds(10));
            target = await ReadRequestTargetAsync(stream, readCts.Token);
        }
        catch (Exception e) when ((e is IOException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return null; // 坏连接不能终止整个登录流程
        }
        if (target is null)
        {
            await RespondAsync(stream, 400, pages.ErrorTitle, "", ct);
            return null;
        }
        var q = ParseCallback(target);
        if (q is null)
        {
            await RespondAsync(stream, 404, pages.ErrorTitle, "", ct);
            return null; // favicon 等
        }
        // State is checked before error and code, so a request without the right state can neither
        // cancel nor complete sign-in; a missing state counts as a mismatch.
        if (!FixedEquals(q.GetValueOrDefault("state"), Pkce.State))
        {
            await RespondAsync(stream, 400, pages.ErrorTitle, "", ct);
            return null;
        }
        if (q.TryGetValue("error", out _)) // 用户在网页取消
        {
            await RespondAsync(stream, 200, pages.CancelTitle, pages.CancelBody, ct);
            return new Outcome(null, true);
        }
        var code = q.GetValueOrDefault("code");
        if (string.IsNullOrEmpty(code) || code.Length > 128)
        {
            await RespondAsync(stream, 400, pages.ErrorTitle, "", ct);
            return null;
        }
        await RespondAsync(stream, 200, pages.DoneTitle, pages.DoneBody, ct);
        return new Outcome(code, false);
    }

    /// <summary>
    /// The path must equal "/callback" exactly. For example,
    /// "/callback?state=a%2Bb&amp;code=x+y&amp;state=z" gives state "a+b" and code "x y", because
    /// '+' is replaced before unescaping and TryAdd keeps the first duplicate. With no query the
    /// result is an empty dictionary, which then fails the state check.
    /// </summary>
    public static Dictionary<string, string>? ParseCallback(string target)
    {
        var qIdx = target.IndexOf('?');
        if ((qIdx < 0 ? target : target[..qIdx]) != "/callback") return null;
        var ret = new Dictionary<string, string>(StringComparer.Ordinal);
        if (qIdx < 0) return ret;
        foreach (var pair in target[(qIdx + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var k = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            var v = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            ret.TryAdd(k, v);
        }
        return ret;
    }

    /// <summary>
    /// FixedTimeEquals takes time that does not depend on where the bytes differ, and it returns
    /// false for differing lengths.
    /// </summary>
    private static bool FixedEquals(string? a, string b) =>
        a is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static async Task<string?> ReadRequestTargetAsync(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[MaxRequestBytes];
        var n = 0;
        while (n < buf.Length)
        {
            var read = await s.ReadAsync(buf.AsMemory(n), ct);
            if (read == 0) break;
            n += read;
            // 回环客户端不发送请求体；只收到请求行或小请求头即可，避免残留数据导致 TCP reset。
            if (buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8) >= 0) break;
        }
        // Only the request line is used, and it must split into exactly three parts. For example,
        // "GET /callback?x HTTP/1.1" yields "/callback?x", while other methods or targets not
        // starting with '/' yield null.
        var header = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n", 2)[0].Split(' ');
        return header.Length == 3 && header[0] == "GET" && header[1].StartsWith('/') ? header[1] : null;
    }

    private static async Task RespondAsync(
        NetworkStream s, int status, string title, string body, CancellationToken ct)
    {
        var html =
            "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
            $"<title>{Esc(title)}</title><style>" +
            "body{font:16px/1.5 system-ui,sans-serif;background:#120d16;color:#f4eef4;display:grid;place-items:center;min-height:100vh;margin:0}" +
            "main{max-width:420px;padding:32px;text-align:center;border-radius:18px;background:#ffffff12}" +
            "h1{font-size:22px;margin:0 0 8px}p{color:#d4ccd4;margin:0}</style></head>" +
            $"<body><main><h1>{Esc(title)}</h1><p>{Esc(body)}</p></main></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        // Any status other than 200 or 404 gets the "Bad Request" reason phrase.
        var statusLine = status switch { 200 => "OK", 404 => "Not Found", _ => "Bad Request" };
        // Content-Length is the UTF-8 byte count of the page, and Connection: close matches the
        // single response sent before the client is disposed.
        var head =
            $"HTTP/1.1 {status} {statusLine}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n" +
            "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n" +
            "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'\r\nConnection: close\r\n\r\n";
        try
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
            await s.WriteAsync(bytes, ct);
            await s.FlushAsync(ct);
        }
        catch (IOException) { } // 浏览器中断连接不影响结果
    }

    private static string Esc(string s) => WebUtility.HtmlEncode(s);

    public void Dispose() => _listener.Stop();
}
