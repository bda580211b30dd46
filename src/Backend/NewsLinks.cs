using System;
using System.Linq;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>
/// Safety-checks a news item's URL before the launcher hands it to the OS default browser.
/// The feed is attacker-influenceable (a compromised source or a man-in-the-middle), so a raw
/// <c>javascript:</c> / <c>file:</c> / <c>http:</c> URL would be an open redirect / local-file
/// launcher. Only absolute <c>https</c> URLs are ever passed to the browser; everything else
/// falls back to the static site's own article page, built from the (alnum-only) slug.
/// Request-free and side-effect-free, so it is unit-testable in isolation.
/// </summary>
public static class NewsLinks
{
    /// <summary>The public site the launcher points to by default.</summary>
    public const string DefaultSite = "https://velrivio.example";

    /// <summary>
    /// The URL that is safe to open for <paramref name="item"/>: its own <c>url</c> when it is an
    /// absolute <c>https</c> URL, else the site's article page for its slug, else <c>null</c>
    /// (nothing worth opening).
    /// </summary>
    public static Uri? Resolve(NewsItem item, string? siteUrl = null)
    {
        // An item's own URL is used only when it passes the same checks as the fallback.
        if (IsSafe(item.Url, out var url))
        {
            return url;
        }
        // Only ASCII letters, digits, '-' and '_' are allowed, so the slug cannot add path
        // segments, a query or a fragment. A blank slug gives null.
        if (string.IsNullOrWhiteSpace(item.Slug) || item.Slug.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            return null;
        }
        // Trimming avoids a double slash before "/news/". A caller's siteUrl is checked again, so
        // a non-https site gives null.
        return IsSafe((siteUrl ?? DefaultSite).TrimEnd('/') + "/news/" + item.Slug, out var fallback)
            ? fallback
            : null;
    }

    private static bool IsSafe(string? s, out Uri? uri)
    {
        uri = null;
        // The Uri is assigned only once every check passes. Scheme is lowercase, so "HTTPS:"
        // passes, while user info or an empty host fail.
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 && u.Host.Length > 0
            && (uri = u) != null;
    }
}
