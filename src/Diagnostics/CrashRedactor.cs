using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// Scrubs a captured crash text of everything that identifies or authorizes the player
/// before it leaves the machine.
///
/// <para><b>Secrets</b> are redacted by shape (tokens, bearer headers, launch arguments,
/// KEY=value assignments, OAuth codes, XUIDs) and by VALUE — every value the caller passes
/// and every value registered in <see cref="SecretRegistry"/> is replaced wherever it
/// reappears.</para>
///
/// <para><b>Identity and location</b> are redacted by shape: home paths, e-mail, IPs,
/// and the username and machine name passed in.</para>
/// </summary>
public static partial class CrashRedactor
{
    /// <summary>
    /// 262,144 bytes is 256 KiB, counted in UTF-8 bytes rather than characters.
    /// </summary>
    public const int MaxBytes = 262_144;
    public const string Redacted = "[REDACTED]";

    /// <summary>Home directory, any OS spelling — the rest of the path stays, it's the clue a triager needs.</summary>
    [GeneratedRegex(@"(?i)(/Users/|/home/|[A-Z]:[\\/]+Users[\\/]+|[A-Z]:[\\/]+Documents and Settings[\\/]+)([^\\/\s""':;,\]\)]+)")]
    private static partial Regex HomeRx();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b")]
    private static partial Regex Ipv4Rx();

    /// <summary>
    /// This matches any run of two to seven colon groups, clock times included; IsIpv6 decides
    /// which matches are really replaced.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<![0-9a-z_:.])(?:[0-9a-f]{0,4}:){2,7}[0-9a-f]{0,4}(?:%[0-9a-z]+)?(?![0-9a-z_:])")]
    private static partial Regex Ipv6Rx();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRx();

    // The shapes below are a last-resort sweep after the KEY=value, bearer and value passes:
    // recognizable token families are still removed if one slips through.
    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{8,}(?:\.[A-Za-z0-9_-]*){1,4}")]
    private static partial Regex JwtRx();

    // Microsoft Account access token, possibly URL-escaped, with optional padding.
    [GeneratedRegex(@"Ew[A-Za-z0-9+/_%-]{60,}(?:=|%3D){0,2}")]
    private static partial Regex MsAccessRx();

    [GeneratedRegex(@"M\.[A-Z0-9]{2,5}_[A-Z0-9]{2,5}\.[A-Za-z0-9!*$._%-]{20,}")]
    private static partial Regex MsRefreshRx();
    /// <summary>
    /// The XBL3.0 authorization value is removed whole, from "XBL3.0 x=" through the token after
    /// the semicolon.
    /// </summary>
    [GeneratedRegex(@"XBL3\.0 x=[^;\s]*;[^\s""',\]}]+")]
    private static partial Regex XblIdentityRx();
    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]{12,}")]
    private static partial Regex BearerRx();

    /// <summary>
    /// The flag and its separator stay, so the launch command line still reads; only the value
    /// after a space, comma or = is replaced.
    /// </summary>
    [GeneratedRegex(@"(?i)(--accessToken|--uuid|--xuid|--clientId|--username)([\s,=]+)([^\s,\]]+)")]
    private static partial Regex ArgRx();

    /// <summary>
    /// KEY=value, JSON and URL-escaped assignments of known credential keys. The key, the
    /// separator (with an optional closing key quote and surrounding spaces) and an optional
    /// opening value quote are kept; the value is consumed up to whitespace, a quote, comma,
    /// semicolon, closing brace or ampersand, or their escapes <c>%22</c>, <c>%26</c>, <c>%2C</c>.
    /// </summary>
    [GeneratedRegex(
        "(?i)(UC_LAUNCH_AUTHORIZATION|accessToken|access_token|refreshToken|refresh_token|" +
        "id_token|identityToken|xstsToken|xblToken|clientToken|sessionToken|authorization|" +
        "RpsTicket)((?:\"|%22)?(?:\\s|%20)*(?:[=:]|%3A|%3D)(?:\\s|%20)*)(\"|%22)?" +
        "(?:(?!%22|%26|%2C)[^\\s\",;}&])+")]
    private static partial Regex KeyValueRx();

    /// <summary>OAuth authorization code, also in URL-escaped text (<c>%3D</c> assignments).</summary>
    [GeneratedRegex(@"(?:(?<=%[0-9A-Fa-f]{2})|(?<![A-Za-z0-9_]))(code)(\s*=\s*|%3D)([A-Za-z0-9!*$._%~+/-]{16,})")]
    private static partial Regex OAuthCodeRx();

    /// <summary>XUID is the Xbox account identifier — a stable, account-bound number.</summary>
    [GeneratedRegex(@"(?i)(?<![A-Za-z0-9_-])(xuid)([\s:=,""]+)(\d{10,})")]
    private static partial Regex XuidRx();

    /// <summary>
    /// Returns <paramref name="text"/> with credentials, the given secret values, identity and
    /// location replaced.
    /// </summary>
    public static string Redact(
        string text, IEnumerable<string> secrets, IEnumerable<string> names)
    {
        // Layer order matters: shape passes first, then exact values, then the token sweeps, then
        // identity and names.
        var t = text;

        // Layer 1 — credentials by shape.
        t = XblIdentityRx().Replace(t, Redacted);
        // Runs before KeyValueRx: in "Authorization: Bearer abc…" a key value stops at whitespace,
        // so that pass alone would remove only the word Bearer and keep the token.
        t = BearerRx().Replace(t, "Bearer " + Redacted);
        t = ArgRx().Replace(t, m => m.Groups[1].Value + m.Groups[2].Value + Redacted);
        // Groups 1–3 are key, separator and opening quote; the closing quote is not consumed, so
        // "accessToken": "abc123" becomes "accessToken": "[REDACTED]".
        t = KeyValueRx().Replace(t, m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + Redacted);
        // "code" must not follow a word character unless it follows a %XX escape directly, so
        // errorcode=… is kept while %26code%3D… in an escaped URL is caught; values under 16
        // characters stay.
        t = OAuthCodeRx().Replace(t, m => m.Groups[1].Value + m.Groups[2].Value + Redacted);
        // Only ten or more digits count, so a short number after "xuid" is kept.
        t = XuidRx().Replace(t, m => m.Groups[1].Value + m.Groups[2].Value + Redacted);

        // Layer 2 — every known-sensitive value passed in or registered, longest first.
        foreach (var value in secrets
                     .Concat(SecretRegistry.Snapshot())
                     .Where(x => !string.IsNullOrEmpty(x) && x.Length >= 6)
                     .Distinct(StringComparer.Ordinal)
                     .OrderByDescending(x => x.Length))
            t = t.Replace(value, Redacted, StringComparison.Ordinal);

        // Layer 3 — long secrets by shape, last, so a value that no registration path ever saw
        // still doesn't leave the machine.
        t = JwtRx().Replace(t, Redacted);
        t = MsRefreshRx().Replace(t, Redacted);
        t = MsAccessRx().Replace(t, Redacted);

        // Identity and location.
        t = HomeRx().Replace(t, m => m.Groups[1].Value + "<user>");
        t = EmailRx().Replace(t, "<email>");
        t = Ipv4Rx().Replace(t, m => m.Value is "127.0.0.1" or "0.0.0.0" ? m.Value : "<ip>");
        // Candidates that fail IsIpv6 are put back unchanged.
        t = Ipv6Rx().Replace(t, m => IsIpv6(m.Value) ? "<ip>" : m.Value);
        // Username and machine name last and case-insensitively: Java often echoes the name
        // case-shifted.
        foreach (var name in names
                     .Where(x => !string.IsNullOrWhiteSpace(x) && x.Length >= 3)
                     .Distinct()
                     .OrderByDescending(x => x.Length))
            t = Regex.Replace(t, "(?<![A-Za-z0-9_])" + Regex.Escape(name) + "(?![A-Za-z0-9_])",
                              "<player>", RegexOptions.IgnoreCase);
        return t;
    }

    /// <summary>
    /// True only for a real IPv6 literal; a trailing %zone is tolerated.
    /// </summary>
    private static bool IsIpv6(string v)
    {
        // Only the part before % is parsed, so a scope suffix such as %eth0 does not make a real
        // address fail.
        var address = v.Split('%')[0];
        if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
            return false;
        // Shape guard against clock times and other colon runs that parse as addresses:
        // at least two groups, a digit, and either a :: compression or five or more colons.
        return address.Split(':', StringSplitOptions.RemoveEmptyEntries).Length >= 2
            && address.Any(char.IsDigit)
            && (address.Contains("::") || address.Count(c => c == ':') >= 5);
    }

    /// <summary>Caps to 256 KiB at a UTF-8 byte boundary, keeping the head and the tail.</summary>
    public static string Cap(string text, int maxBytes = MaxBytes)
    {
        // Text within the limit comes back as the same instance.
        if (System.Text.Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
        const string mark = "\n\n[... truncated by the VelriVio launcher ...]\n\n";
        // The marker is 48 ASCII bytes, so with the default 262,144 the head target is 196,572
        // bytes and the tail gets at least the remaining 65,524.
        var budget = maxBytes - System.Text.Encoding.UTF8.GetByteCount(mark);
        // Three quarters of the budget go to the head, the rest to the tail.
        var head = TakeBytes(text, budget * 3 / 4, fromEnd: false);
        // The tail also gets what the head left unused, e.g. bytes lost to a multibyte character
        // at the head's edge. Head and tail together stay within the budget while the text exceeds
        // maxBytes, so they never overlap.
        var tail = TakeBytes(text, budget - System.Text.Encoding.UTF8.GetByteCount(head), fromEnd: true);
        return head + mark + tail;
    }

    /// <summary>
    /// The longest prefix (<c>fromEnd</c>: suffix) of <paramref name="s"/> whose UTF-8 size fits
    /// <paramref name="bytes"/>, found by binary search on length. A pair split by the cut loses
    /// its remaining half, so no half pair is returned.
    /// </summary>
    internal static string TakeBytes(string s, int bytes, bool fromEnd)
    {
        // Covers a zero budget and a negative one, which occurs when maxBytes is smaller than the
        // marker.
        if (bytes <= 0) return "";
        // Invariant throughout: the first lo characters (or last, fromEnd) fit the budget.
        int lo = 0, hi = s.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps the loop moving: with hi = lo + 1, (lo + hi) / 2 would equal
            // lo forever. Each step re-encodes one slice, O(n log n) overall.
            var mid = (lo + hi + 1) / 2;
            var cand = fromEnd ? s[^mid..] : s[..mid];
            // Byte counts of prefixes and suffixes only grow with length, which is what makes the
            // binary search valid.
            if (System.Text.Encoding.UTF8.GetByteCount(cand) <= bytes) lo = mid; else hi = mid - 1;
        }
        var cut = fromEnd ? s[^lo..] : s[..lo];
        if (cut.Length > 0 && (fromEnd ? char.IsLowSurrogate(cut[0]) : char.IsHighSurrogate(cut[^1])))
            cut = fromEnd ? cut[1..] : cut[..^1];
        return cut;
    }

    /// <summary>OS account names worth scrubbing from paths and usernames.</summary>
    public static IEnumerable<string> LocalNames()
    {
        // Names under three characters are dropped later by Redact.
        yield return Environment.UserName;
        yield return Environment.MachineName;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
            yield return Path.GetFileName(home.TrimEnd(Path.DirectorySeparatorChar));
    }
}

/// <summary>
/// Shortens a HotSpot hs_err report: the memory-mapping and compiled-method blocks are cut
/// to a survey with a marked drop, and macOS system libraries in the dynamic-libraries list
/// are cut after a fixed number of lines.
/// </summary>
public static class HsErrCompactor
{
    /// <summary>Headers of the blocks that are cut to a survey.</summary>
    private static readonly string[] MappingHeads =
    [
        "Register to memory mapping:",
        "Stack slot to memory mapping:",
        "Compiled method",
    ];

    /// <summary>Section headers that end a block being surveyed.</summary>
    private static readonly string[] BlockEnds =
    [
        "---------------", // separator, including the "--------------- T H R E A D ---------------" form
        "Registers:",
        "Register to memory mapping:",
        "Stack slot to memory mapping:",
        "Top of Stack:",
        "Instructions:",
        "Lock stack of current Java thread",
        "Java Threads:",
        "Other Threads:",
        "Threads class SMR",
        "Compiled method",
    ];

    /// <summary>Lines kept per mapping block.</summary>
    public const int MappingLines = 120;

    /// <summary>Lines kept per "Compiled method" block.</summary>
    public const int CompiledMethodLines = 24;

    /// <summary>A dynamic-library line that lies under /System/Library or /usr/lib.</summary>
    private static bool IsSystemLibrary(string line)
    {
        // hs_err aligns the columns with tabs or spaces, so both separators are accepted.
        return line.Contains("\t/System/Library/")
            || line.Contains("\t/usr/lib/")
            || line.Contains(" /System/Library/")
            || line.Contains(" /usr/lib/");
    }

    /// <summary>System-library lines kept per dynamic-libraries list before the rest is left out.</summary>
    public const int SystemLibraryLines = 20;

    /// <summary>
    /// Returns the hs_err with its mapping and compiled-method blocks cut to a survey and the
    /// system-library run of the dynamic-libraries list cut, each cut marked with a count.
    /// A surveyed block also ends at any section header.
    /// </summary>
    public static string Compact(string hsErr)
    {
        // null and "" come back unchanged.
        if (string.IsNullOrEmpty(hsErr)) return hsErr;

        // Splitting on \n alone leaves \r on each CRLF line; the output rejoins with \n, so the \r
        // survives.
        var lines = hsErr.Split('\n');
        var sb = new System.Text.StringBuilder(hsErr.Length);
        var inMapping = false;
        var surveyed = 0;
        var dropped = 0;

        // Writes the drop count of the block just closed and resets it; nothing is written when no
        // line was dropped.
        void Flush()
        {
            if (dropped > 0)
                sb.Append("[... ").Append(dropped)
                  .Append(" lines of this block left out by the VelriVio launcher ...]\n");
            dropped = 0;
        }

        // Each block's budget is decided when its header is seen.
        var mappingBudget = MappingLines;
        var skippingWindow = false;
        var systemSkipped = 0;
        var systemLines = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // CRLF input would leave the \r on every test below; the tests use the trimmed
            // line, the output keeps the line as it came.
            var trimmed = line.TrimEnd('\r');

            // The marker lands before the closing blank line, which is still written below.
            if (skippingWindow && trimmed.Length == 0)
            {
                // The blank line that closes the dynamic-libraries list.
                if (systemSkipped > 0)
                    sb.Append("[... ").Append(systemSkipped)
                      .Append(" more macOS system libraries (/System/Library, /usr/lib) left out by the VelriVio launcher ...]\n");
                skippingWindow = false;
            }

            // Not recognized inside a surveyed block; a new list resets both counters.
            if (!inMapping && trimmed.StartsWith("Dynamic libraries:", StringComparison.Ordinal))
            {
                skippingWindow = true;
                systemLines = systemSkipped = 0;
            }
            else if (skippingWindow && IsSystemLibrary(trimmed))
            {
                // Post-increment: the first 20 system lines pass and the rest are counted and
                // skipped. Other lines in the list are kept and not counted, and a skipped line
                // never reaches the survey counters below.
                if (systemLines++ >= SystemLibraryLines)
                {
                    systemSkipped++;
                    continue;
                }
            }
            // A section header inside a surveyed block ends it.
            if (inMapping && BlockEnds.Any(e => trimmed.StartsWith(e, StringComparison.Ordinal)))
            {
                // The drop marker is written before the header that ends the block.
                Flush();
                inMapping = false;
            }

            // inMapping was just cleared, so a header that ends one block can open the next on the
            // same line, e.g. two consecutive "Compiled method" blocks.
            if (!inMapping && MappingHeads.Any(m => trimmed.StartsWith(m, StringComparison.Ordinal)))
            {
                inMapping = true;
                surveyed = 0;
                dropped = 0;
                mappingBudget = trimmed.StartsWith("Compiled method", StringComparison.Ordinal)
                    ? CompiledMethodLines : MappingLines;
            }
            else if (inMapping)
            {
                // The header is not counted: with a budget of 120, the header plus 120 body lines
                // are written, and every later line only raises the drop count.
                if (surveyed++ >= mappingBudget) { dropped++; continue; }
            }

            sb.Append(line);
            // Split keeps a final empty piece, so a trailing newline in the input is kept and none
            // is added.
            if (i < lines.Length - 1) sb.Append('\n');
        }
        // A block that runs to the end of the text still gets its marker.
        if (inMapping) Flush();
        return sb.ToString();
    }
}
