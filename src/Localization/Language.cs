namespace VelriVio.Launcher.Core.Localization;

/// <summary>
/// A launcher UI language. <see cref="Code"/> is the unique key used for <c>general.language</c>, the
/// translation table (<c>UcStrings/{code}.json</c>) and lookup.
/// </summary>
/// <param name="Code">Stable key, e.g. <c>en</c>, <c>uk</c>, <c>pt-BR</c>.</param>
/// <param name="NativeName">Name shown in the language picker, e.g. <c>Português (Brasil)</c>.</param>
/// <param name="Culture">
/// .NET culture (e.g. <c>en-US</c>, <c>pt-BR</c>, and <c>uk-UA</c> for Ukrainian) used to build
/// <see cref="CultureInfo"/> for number formatting.
/// </param>
/// <param name="DateShort">Short date pattern (day and month).</param>
/// <param name="DateLong">Long date pattern (day, month and year).</param>
public sealed record Language(string Code, string NativeName, string Culture, string DateShort, string DateLong)
{
    /// <summary>The .NET culture for <see cref="Culture"/>.</summary>
    public System.Globalization.CultureInfo CultureInfo => System.Globalization.CultureInfo.GetCultureInfo(Culture);
}

/// <summary>
/// The languages the launcher ships: the static list plus the BCP-47 OS-language → launcher-code matching
/// (macOS preferred languages are resolved in <see cref="OsLanguages"/>).
/// </summary>
public static class Languages
{
    /// <summary>Fallback language code.</summary>
    public const string Fallback = "en";

    /// <summary>All supported languages.</summary>
    public static readonly IReadOnlyList<Language> All =
    [
        new("en", "English", "en-US", "MMM d", "MMM d, yyyy"),
        new("uk", "Українська", "uk-UA", "d MMM", "d MMMM yyyy"),
        new("ru", "Русский", "ru-RU", "d MMM", "d MMMM yyyy"),
        new("de", "Deutsch", "de-DE", "d. MMM", "d. MMMM yyyy"),
        new("fr", "Français", "fr-FR", "d MMM", "d MMMM yyyy"),
        new("es", "Español", "es-ES", "d MMM", "d 'de' MMMM 'de' yyyy"),
        new("it", "Italiano", "it-IT", "d MMM", "d MMMM yyyy"),
        new("pl", "Polski", "pl-PL", "d MMM", "d MMMM yyyy"),
        new("pt-BR", "Português (Brasil)", "pt-BR", "d 'de' MMM", "d 'de' MMMM 'de' yyyy"),
        new("tr", "Türkçe", "tr-TR", "d MMM", "d MMMM yyyy"),
        new("zh-CN", "简体中文", "zh-CN", "M月d日", "yyyy年M月d日")
    ];

    /// <summary>The language for a code; unknown code falls back to <see cref="Fallback"/>.</summary>
    public static Language Get(string code)
        => Find(code) ?? All[0];

    /// <summary>The language with this code (case-insensitive), or <see langword="null"/>.</summary>
    public static Language? Find(string? code)
        => string.IsNullOrWhiteSpace(code)
            ? null
            : All.FirstOrDefault(l => string.Equals(l.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A single locale guess for one OS culture: walks the culture and its parents for an exact code, a
    /// two-letter language match (so <c>fr-CA</c> → <c>fr</c>), with Simplified/Traditional Chinese split.
    /// Never returns <see langword="null"/>; unsupported locales fall back to English.
    /// </summary>
    public static Language FromCulture(System.Globalization.CultureInfo culture)
    {
        // The invariant culture has an empty name and is its own parent, so the empty-name test is
        // what ends the walk; without it the loop never stops.
        for (var c = culture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            // Find trims and ignores case, so a culture named pt-BR hits its entry before the
            // two-letter step.
            var lang = Find(c.Name);
            if (lang is not null)
                return lang;

            var iso = c.TwoLetterISOLanguageName;
            if (iso == "zh")
            {
                // Traditional: Hant / TW / HK / MO → nothing here, so English. Everything else Han → Simplified.
                bool trad = c.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                            || c.Name is "zh-TW" or "zh-HK" or "zh-MO";
                // Returning on the first zh culture decides the split from the most specific name,
                // before the walk could reach the bare zh parent.
                return trad ? Get(Fallback) : Get("zh-CN");
            }

            // Compares against each code's language part, so any pt culture lands on pt-BR; the
            // first entry in All order wins.
            var match = All.FirstOrDefault(l => l.Code.Split('-')[0] == iso);
            if (match is not null)
                return match;
        }
        // Reached for the invariant culture, or when no culture in the chain matched.
        return Get(Fallback);
    }

    /// <summary>
    /// Resolve the launcher language: the saved code wins when it is supported, otherwise the
    /// <paramref name="osUi"/> culture, otherwise <see cref="Fallback"/>.
    /// </summary>
    public static Language Resolve(string? saved, System.Globalization.CultureInfo osUi)
        => Find(saved) ?? FromCulture(osUi);

    /// <summary>
    /// Resolve the launcher language: the saved code wins when it is supported, otherwise the first supported
    /// language in the OS's preferred-language <paramref name="preferred"/> list (tried in order), otherwise the
    /// <paramref name="osUi"/> culture, otherwise <see cref="Fallback"/>.
    /// </summary>
    public static Language Resolve(string? saved, IEnumerable<string>? preferred,
                                   System.Globalization.CultureInfo osUi)
        => Find(saved) ?? FromPreferred(preferred) ?? FromCulture(osUi);

    /// <summary>
    /// The first language in the ordered <paramref name="tags"/> that matches a supported launcher language
    /// (see <see cref="Match"/>), or <see langword="null"/> when none does.
    /// </summary>
    public static Language? FromPreferred(IEnumerable<string>? tags)
    {
        // A null list counts as no preference, letting Resolve fall through to the OS culture.
        if (tags is null)
            return null;

        foreach (var tag in tags)
        {
            // The first matching tag wins; an unmatched tag such as zh-TW is skipped here rather
            // than turned into English, so later tags still get a chance.
            var match = Match(tag);
            if (match is not null)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Match a single BCP-47 tag (POSIX underscored forms like <c>zh_TW.UTF-8</c> are accepted too) against the
    /// launcher's supported languages: an exact code, a two-letter language fallback (<c>fr-CA</c> → <c>fr</c>,
    /// any <c>pt</c> → <c>pt-BR</c>), and Simplified/Traditional Chinese split (<c>zh-TW</c> has no match).
    /// Returns <see langword="null"/> for unmatchable tags.
    /// </summary>
    public static Language? Match(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return null;

        // Underscores become hyphens and case is lowered, e.g. zh_TW.UTF-8 becomes zh-tw.utf-8;
        // the Traditional pattern is lowercase and relies on this.
        var normalized = tag.Trim().Replace('_', '-').ToLowerInvariant();

        var exact = Find(normalized);
        if (exact is not null)
            return exact;

        // Language part, e.g. en-us gives en.
        var iso = normalized.Split('-')[0];
        if (iso == "zh")
            // zh-TW / zh-HK / zh-MO / "-hant" variants → nothing here; every other Han input → zh-CN.
            return TraditionalChinese.IsMatch(normalized) ? null : Get("zh-CN");

        // iso never contains a hyphen, so this lookup can only hit region-less codes like fr; pt
        // and zh are handled apart because their only entries carry a region.
        return iso == "pt"
            ? Get("pt-BR")
            : All.FirstOrDefault(l => l.Code == iso);
    }

    /// <summary>Site language code: <c>uk</c> for Ukrainian, otherwise <see cref="Fallback"/>.</summary>
    public static string SiteLang(string code) => code switch
    {
        "uk" => "uk",
        _ => Fallback
    };

    // zh-TW / zh-HK / zh-MO / "-hant" subtags.
    private static readonly System.Text.RegularExpressions.Regex TraditionalChinese =
        new(@"-(hant|tw|hk|mo)\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
