using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace VelriVio.Launcher.Core.Localization;

/// <summary>
/// Lookup into the embedded translation tables (<c>UcStrings/{code}.json</c>).
/// Every lookup falls back to the <c>en</c> table, then to the key itself — a missing string is never thrown at
/// the user. Tables are flat string dictionaries.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Keys ignore case so en and EN share one entry; GetOrAdd may run Load more than once under
    /// contention, keeping one result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The whole translation table for a language code (empty when unsupported).</summary>
    public static IReadOnlyDictionary<string, string> Table(string code)
        => Cache.GetOrAdd(code, Load);

    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(ResourceName(code));
        // A missing resource caches an empty table, so lookups fall through to en and then to the
        // key.
        if (stream is null)
            return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }

    /// <summary>The embedded-resource name for a language code, e.g. <c>UcStrings/en.json</c>.</summary>
    public static string ResourceName(string code) => $"UcStrings/{code}.json";

    /// <summary>Whether the key exists in the <c>en</c> table.</summary>
    public static bool Has(string key) => Table("en").ContainsKey(key);

    /// <summary>
    /// The raw translation for <paramref name="key"/> in the given language, falling back to the
    /// <c>en</c> table, then to the key itself. No placeholder replacement (<see cref="F"/> adds that).
    /// </summary>
    public static string Raw(string lang, string key)
        => Table(lang).TryGetValue(key, out var s) && s.Length > 0
           ? s
           : Table(Languages.Fallback).TryGetValue(key, out var e) ? e : key;

    /// <summary>The same translation as <see cref="Raw"/>.</summary>
    public static string T(string lang, string key) => Raw(lang, key);

    /// <summary>Translate and substitute positional placeholders <c>{0}</c>, <c>{1}</c>, … (culture-aware numbers).</summary>
    public static string F(string lang, string key, params object[] args)
        => Format(lang, Raw(lang, key), args);

    /// <summary>Placeholder substitution + ICU <c>{N, plural, …}</c> when <paramref name="text"/> uses it.</summary>
    public static string Format(string lang, string text, params object[] args)
    {
        var culture = Languages.Get(lang).CultureInfo;
        // Plurals are expanded before string.Format because the block's own braces are not valid
        // composite-format items. This substring test must match the exact ", plural," form that
        // TryParsePlural requires.
        var expanded = text.Contains(", plural,", StringComparison.Ordinal)
            ? ExpandPlurals(lang, text, args, culture)
            : text;
        // With no args string.Format is skipped, so literal braces stay as written and {{ is not
        // unescaped.
        if (args.Length == 0)
            return expanded;
        try
        {
            return string.Format(culture, expanded, args);
        }
        catch (FormatException)
        {
            return expanded; // stray/unbalanced braces: show the text unsubstituted rather than throw
        }
    }

    /// <summary>
    /// Expand ICU plurals: <c>{N, plural, one {…} other {…}}</c>; a bare <c>#</c> inside a case prints the
    /// numeric value in the given culture. Selection uses the language's own plural rule (see
    /// <see cref="Plural.Category"/>); unselected cases are dropped, nested braces pass through, and a
    /// malformed <c>plural</c> is copied verbatim.
    /// </summary>
    public static string ExpandPlurals(string lang, string text, object[] args, CultureInfo culture)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            // A '{' that does not start a plural block is copied as one character and scanning
            // resumes after it, so {0} placeholders survive for string.Format.
            if (text[i] == '{' && TryParsePlural(text, i, out var argIndex, out var cases, out var end))
            {
                // An index past the supplied args falls back to "other".
                var n = argIndex < args.Length ? ToLong(args[argIndex]) : null;
                var category = n is { } value ? Plural.Category(lang, value) : "other";
                // No matching case and no other case yields an empty string.
                var chosen = cases.TryGetValue(category, out var picked) ? picked
                             : cases.TryGetValue("other", out var other) ? other : "";
                // Every # in the chosen body is replaced, including ones inside nested braces;
                // with no number it is removed. Example in en: "{0, plural, one {# file} other {#
                // files}}" with 3 gives "3 files".
                sb.Append(chosen.Replace("#", n?.ToString(culture) ?? "", StringComparison.Ordinal));
                i = end;
            }
            else
            {
                sb.Append(text[i++]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Parse <c>{N, plural, cat {…} cat {…}}</c> starting at the <c>{</c> at <paramref name="start"/> into
    /// its argument index and category→body cases (nested braces balanced inside bodies). Returns false for
    /// anything that isn't a well-formed plural block, which is then passed through verbatim.
    /// <paramref name="end"/> is set to just past the closing <c>}</c> on success.
    /// </summary>
    public static bool TryParsePlural(string s, int start, out int argIndex,
                                      out Dictionary<string, string> cases, out int end)
    {
        argIndex = -1;
        cases = new Dictionary<string, string>(StringComparer.Ordinal);
        end = start;
        var i = start + 1;
        var digits = i;
        while (i < s.Length && char.IsAsciiDigit(s[i]))
            i++;
        // int.TryParse rejects a digit run too large for int, so such a block is copied verbatim.
        if (i == digits || !int.TryParse(s.AsSpan(digits, i - digits), NumberStyles.None,
                                         CultureInfo.InvariantCulture, out argIndex))
            return false;
        // Exactly ", plural," with one space after the index; "{0,plural," is not a plural block.
        if (string.CompareOrdinal(s, i, ", plural,", 0, 9) != 0)
            return false;
        i += 9;
        while (true)
        {
            // Only spaces are skipped between cases, not tabs or newlines.
            while (i < s.Length && s[i] == ' ')
                i++;
            if (i >= s.Length)
                return false;
            if (s[i] == '}')
            {
                end = i + 1;
                // A block with no cases, "{0, plural, }", is rejected.
                return cases.Count > 0;
            }
            var catStart = i;
            // Category names are lowercase ASCII letters only, so an ICU "=0" case makes the whole
            // block pass through.
            while (i < s.Length && char.IsAsciiLetterLower(s[i]))
                i++;
            if (i == catStart)
                return false;
            var category = s[catStart..i];
            while (i < s.Length && s[i] == ' ')
                i++;
            if (i >= s.Length || s[i] != '{')
                return false;
            var depth = 1;
            var bodyStart = ++i;
            while (i < s.Length && depth > 0)
            {
                if (s[i] == '{')
                    depth++;
                else if (s[i] == '}')
                    depth--;
                i++;
            }
            if (depth != 0)
                return false;
            // i is just past the closing brace, so the body excludes both outer braces; a repeated
            // category overwrites the earlier one.
            cases[category] = s[bodyStart..(i - 1)];
        }
    }

    /// <summary>
    /// Anything else, e.g. 1.5, a float, or a ulong above long.MaxValue, yields null and selects
    /// "other".
    /// </summary>
    private static long? ToLong(object o) => o switch
    {
        int v => v,
        long v => v,
        short v => v,
        byte v => v,
        uint v => v,
        ulong v when v <= long.MaxValue => (long)v,
        double v when v == Math.Floor(v) => (long)v,                  // integral doubles only
        decimal v when v == decimal.Floor(v) => (long)v,
        _ => null                                                      // non-numeric arg falls back to "other"
    };
}

/// <summary>
/// CLDR cardinal plural rules for integer values in the launcher's languages. Variant tags like
/// <c>pt-BR</c> select by their language part; a language without its own rule uses the English
/// <c>one</c>/<c>other</c> rule.
/// </summary>
public static class Plural
{
    /// <summary>
    /// The plural categories the language's rule may select: <c>one</c>/<c>few</c>/<c>many</c>/<c>other</c>
    /// for Ukrainian, Russian and Polish, only <c>other</c> for Chinese, and <c>one</c>/<c>other</c> otherwise.
    /// </summary>
    public static IReadOnlyList<string> Required(string lang) => Base(lang) switch
    {
        "uk" or "ru" or "pl" => ["one", "few", "many", "other"],
        "zh" => ["other"],
        _ => ["one", "other"]
    };

    /// <summary>The CLDR cardinal category for an integer value (sign ignored).</summary>
    public static string Category(string lang, long n)
    {
        n = Math.Abs(n);
        // i is the last digit and d the last two. For uk/ru: 21 gives one, 22 few, while 11, 12,
        // 25 and 0 give many.
        var i = n % 10;
        var d = n % 100;
        // pl differs from uk/ru only in one: 21 gives many. For fr/pt both 0 and 1 give one.
        return Base(lang) switch
        {
            // uk ru: (i % 10 == 1 && i % 100 != 11) ? one
            //        : (i % 10 in 2..4 && i % 100 not in 12..14) ? few : many
            "uk" or "ru" => i == 1 && d != 11 ? "one"
                : (i is >= 2 and <= 4 && !(d is >= 12 and <= 14) ? "few"
                   : "many"),
            // pl: n == 1 ? one : (i % 10 in 2..4 && i % 100 not in 12..14) ? few : many
            "pl" => n == 1 ? "one" : (i is >= 2 and <= 4 && !(d is >= 12 and <= 14) ? "few"
                                      : "many"),
            // fr pt: i in 0..1 ? one : other
            "fr" or "pt" => n <= 1 ? "one" : "other",
            "zh" => "other",
            _ => n == 1 ? "one" : "other" // en de es it tr
        };
    }

    /// <summary>
    /// Language part, lowercased: pt-BR gives pt, zh-CN gives zh.
    /// </summary>
    private static string Base(string lang) => lang.Split('-')[0].ToLowerInvariant();
}
