using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Security;

/// <summary>
/// Shape-based sweeps over authorization responses and other diagnostics text: JWT-like tokens and long
/// secret-like runs are replaced whole, whatever key (if any) they appear under.
/// </summary>
internal static partial class AuthorizationResponseParser
{
    /// <summary>
    /// Header, payload and signature as base64url segments joined by dots; the header starts with
    /// <c>eyJ</c> (base64 of <c>{"</c>). The signature may be empty, as in an unsigned token. The
    /// lookarounds keep a token from being matched from the middle of a longer word.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]*\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*(?![A-Za-z0-9_-])")]
    private static partial Regex JwtLikeRegex();

    /// <summary>
    /// A run of base64, base64url or hex characters with optional <c>=</c> padding (hex is a subset
    /// of the others); the length test is made per match.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9+/_-]+={0,2}")]
    private static partial Regex SecretLikeRunRegex();

    /// <summary>Replaces every JWT-like token in <paramref name="value"/> with <paramref name="replacement"/>.</summary>
    public static string ReplaceJwtLikeTokens(string value, string replacement)
        => JwtLikeRegex().Replace(value, _ => replacement);

    /// <summary>
    /// Replaces every run of secret-like characters at least <paramref name="minimumLength"/> long
    /// (padding included) with <paramref name="replacement"/>; shorter runs stay as they are.
    /// </summary>
    public static string ReplaceLongSecretLikeText(string value, int minimumLength, string replacement)
        => SecretLikeRunRegex().Replace(value, m => m.Length >= minimumLength ? replacement : m.Value);
}
