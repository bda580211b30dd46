using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core.Backend;

namespace VelriVio.Launcher.Core.Update;

/// <summary>The update document a plain web server serves: an "updates" object with one entry per channel, each entry
/// the already signed SignedManifest JSON, so a static host can serve the file with no signing step of its own.</summary>
/// <remarks>The feed is deliberately not signed separately: each entry carries the signature that SelfUpdater
/// verifies before any file is downloaded, which is what protects every client from a host that has been taken over.
/// The entry is read out of <c>updates.{channel}</c>.</remarks>
public static class UpdateFeed
{
    public const string DefaultUrl = "https://updates.example/downloads/latest.json";

    /// <summary>The largest body accepted from the feed; bigger belongs to somebody else's response, and the cap keeps
    /// a hostile host from growing the launcher's memory.</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>The SignedManifest for the wanted channel, with its document detached from the parse, or null when the
    /// feed lists no such channel (updating then stops quietly).</summary>
    /// <exception cref="LauncherException">The feed is not a JSON object, not valid JSON, or the entry has no document.</exception>
    public static SignedManifest? Extract(string json, string channel)
    {
        try
        {
            using JsonDocument feed = JsonDocument.Parse(json);
            if (feed.RootElement.ValueKind != JsonValueKind.Object)
                throw new LauncherException("Update feed is not a JSON object");
            // A missing or non-object "updates" is treated like an unknown channel, not as a
            // format error.
            if (!feed.RootElement.TryGetProperty("updates", out JsonElement updates)
                || updates.ValueKind != JsonValueKind.Object)
                return null;
            if (!updates.TryGetProperty(channel, out JsonElement entry)
                || entry.ValueKind != JsonValueKind.Object)
                return null;
            SignedManifest? signed = JsonSerializer.Deserialize<SignedManifest>(entry, Json.Options);
            if (signed == null || signed.Manifest.ValueKind != JsonValueKind.Object)
                throw new LauncherException("Update feed entry has no document");
            // Clone detaches the element from `feed`, which the using disposes on return; without
            // it the returned Manifest would point into released parse memory.
            return signed with { Manifest = signed.Manifest.Clone() };
        }
        catch (JsonException ex)
        {
            // Type mismatches in the entry also raise JsonException, so they land here; a
            // LauncherException thrown above is not caught and passes through unchanged.
            throw new LauncherException("Update feed is not valid JSON: " + ex.Message);
        }
    }

    /// <summary>The feed URL must be https without user info; plain http is accepted against a loopback host, for a
    /// server running on this machine.</summary>
    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>Downloads the feed and extracts the channel entry; throws LauncherException on transport or format
    /// errors, left to the caller's logging.</summary>
    public static async Task<SignedManifest?> FetchAsync(
        HttpClient http, string url, string channel, CancellationToken ct = default)
        => (await FetchAsync(http, url, channel, cache: null, ct)).Document;

    /// <summary>Downloads the feed like the overload above, except that a body seen before (whole, in `cache`) is
    /// served again from memory on "304 Not Modified". A new body replaces the cache entry in place.</summary>
    /// <exception cref="LauncherException">Transport or format errors, like the overload above.</exception>
    public static async Task<FeedFetch> FetchAsync(
        HttpClient http, string url, string channel, FeedCache? cache, CancellationToken ct = default)
    {
        if (!IsAllowedUrl(url))
            throw new LauncherException("Update feed URL must be https");
        // The cache is used only when it holds a body fetched from this same URL, so another
        // feed's validators are never sent and its body never answers this URL's 304.
        FeedCache? cached = cache != null && cache.Body != null && cache.Url == url ? cache : null;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache makes caches along the way revalidate with the origin instead of serving their
        // own copy; the conditional headers still let the origin answer 304.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (cached != null)
        {
            if (cached.ETag != null && EntityTagHeaderValue.TryParse(cached.ETag, out EntityTagHeaderValue? tag))
                req.Headers.IfNoneMatch.Add(tag);
            if (cached.LastModified is { } since)
                req.Headers.IfModifiedSince = since;
        }
        using HttpResponseMessage resp = await http.SendAsync(
            req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 304 without a usable cache entry falls through to the status check below and throws,
        // since 304 is not a success status.
        if (resp.StatusCode == HttpStatusCode.NotModified && cached != null)
            return new FeedFetch(Extract(cached.Body!, channel), NotModified: true);
        if (!resp.IsSuccessStatusCode)
            throw new LauncherException($"Update feed answered {(int)resp.StatusCode}");
        // Content-Length is optional and may be absent for a chunked body, so this is only an
        // early exit; the read loop below enforces the cap in any case.
        if (resp.Content.Headers.ContentLength is { } length && length > MaxBytes)
            throw new LauncherException("Update feed is too large");
        await using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
        using var buf = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        while ((n = await stream.ReadAsync(chunk, ct)) > 0)
        {
            buf.Write(chunk, 0, n);
            // The check runs after each write, so at most MaxBytes plus one 16 KiB chunk (262144 +
            // 16384 = 278528 bytes) is buffered before the throw.
            if (buf.Length > MaxBytes)
                throw new LauncherException("Update feed is too large");
        }
        string body = Encoding.UTF8.GetString(buf.ToArray());
        // The body is extracted before the cache is touched, so a body that fails to parse throws
        // and never replaces the cached one.
        SignedManifest? document = Extract(body, channel);
        if (cache != null)
        {
            cache.Url = url;
            cache.Body = body;
            // The ETag is stored as header text and parsed again before it is sent; a value that
            // no longer parses is simply left out of the request.
            cache.ETag = resp.Headers.ETag?.ToString();
            cache.LastModified = resp.Content.Headers.LastModified;
        }
        return new FeedFetch(document, NotModified: false);
    }
}

/// <summary>One feed read: the channel's document (null when the feed lists no such channel), plus whether it was
/// served from the cache entry because the host answered "304".</summary>
public sealed record FeedFetch(SignedManifest? Document, bool NotModified);

/// <summary>The last feed body seen and where it was: what a conditional GET needs, so an unchanged feed costs the host
/// an answer with no body instead of a download.</summary>
public sealed class FeedCache
{
    public string? Url { get; set; }

    public string? Body { get; set; }

    public string? ETag { get; set; }

    public DateTimeOffset? LastModified { get; set; }
}
