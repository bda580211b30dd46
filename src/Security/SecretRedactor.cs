/*
 * Masks secret-looking values in text before it is shown in diagnostics. RedactForDiagnostics runs
 * three regex passes in a fixed order (XUID numbers, OAuth code parameters, then known token and
 * authorization keys), and each pass keeps the key and separator but replaces the value.
 * SanitizeSecretLikeText chains that with JWT-like and long-text replacement done by
 * AuthorizationResponseParser, then truncates the result.
 */
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Security;

/// <summary>
/// Стабільний, обмежений редактор секретоподібних значень для user-visible diagnostics.
/// </summary>
internal static partial class SecretRedactor
{
    internal const string JwtLikeValueReplacement = "…<redacted-token>";
    internal const string LongSecretLikeTextReplacement = "…<redacted-secret>";
    internal const string TextIsEmptyPlaceholder = "<empty>";
    internal const int LongSecretLikeTextMinimumLength = 1024;

    [GeneratedRegex(
        """(?i)(?<![A-Za-z0-9_-])(xuid)([\s:=,"]+)(\d{10,})""")]
    private static partial Regex XuidRegex();

    /// <summary>
    /// The lookbehind accepts "code" at a word boundary or right after a percent-encoded byte, so
    /// "%26code%3D..." in an encoded query still matches; values shorter than 16 characters are
    /// left as they are.
    /// </summary>
    [GeneratedRegex(
        """(?:(?<=%[0-9A-Fa-f]{2})|(?<![A-Za-z0-9_]))(code)(\s*=\s*|%3D)([A-Za-z0-9!*$._%~+/-]{16,})""")]
    private static partial Regex OauthCodeRegex();

    /// <summary>
    /// The value stops at whitespace, a quote, a comma, a semicolon, a brace, an ampersand or an
    /// encoded %22, %26 or %2C; an optional Bearer or Basic scheme is swallowed into the redacted
    /// part, while group 3 keeps any opening quote.
    /// </summary>
    [GeneratedRegex(
        """(?i)(UC_LAUNCH_AUTHORIZATION|accessToken|access_token|refreshToken|refresh_token|id_token|identityToken|xstsToken|xblToken|clientToken|sessionToken|authorization|RpsTicket)((?:"|%22)?(?:\s|%20)*(?:[=:]|%3A|%3D)(?:\s|%20)*)("|%22)?(?:(?:Bearer|Basic)(?:\s|%20)+)?(?:(?!%22|%26|%2C)[^\s",;}&])+""")]
    private static partial Regex SensitiveKeyValueRegex();

    public static string RedactForDiagnostics(string? text)
    {
        string value = text ?? string.Empty;
        value = XuidRegex().Replace(value, static match => $"{match.Groups[1].Value}{match.Groups[2].Value}<redacted>");
        value = OauthCodeRegex().Replace(value, static match => $"{match.Groups[1].Value}{match.Groups[2].Value}<redacted>");

        value = SensitiveKeyValueRegex().Replace(
            value,
            static match => $"{match.Groups[1].Value}{match.Groups[2].Value}{match.Groups[3].Value}…<redacted>");

        return value;
    }

    public static string TruncateForDiagnostics(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        // The ellipsis makes the result maxLength + 1 long, for example ("abcdef", 3) gives
        // "abc…"; a negative maxLength throws from the range.
        return text[..maxLength] + '…';
    }

    public static string SanitizeSecretLikeText(string? text, int maxLength)
    {
        // The placeholder still goes through the later steps and truncation, so a very small
        // maxLength can cut it.
        string value = string.IsNullOrEmpty(text)
            ? TextIsEmptyPlaceholder
            : RedactForDiagnostics(text);
        value = ReplaceJwtLikeTokensForDiagnostics(value);
        value = ReplaceLongSecretLikeTextForDiagnostics(value);

        return TruncateForDiagnostics(value, maxLength);
    }

    public static string ReplaceJwtLikeTokensForDiagnostics(string value)
    {
        return AuthorizationResponseParser.ReplaceJwtLikeTokens(value, JwtLikeValueReplacement);
    }

    public static string ReplaceLongSecretLikeTextForDiagnostics(string value)
    {
        return AuthorizationResponseParser.ReplaceLongSecretLikeText(
            value,
            LongSecretLikeTextMinimumLength,
            LongSecretLikeTextReplacement);
    }
}
