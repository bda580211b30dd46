/*
 * Tests the player-facing side of failures and text. PlayErrors.Describe maps an exception to a
 * short code and a localized line, or to null when nothing should be shown. Languages and
 * LauncherSettings pick a UI language from the saved setting, the OS preference list and the UI
 * culture, in that order. Strings.Format expands ICU-style plural patterns, with the category
 * chosen by Plural per language.
 */
using System.Globalization;
using System.Net;
using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Launch;
using VelriVio.Launcher.Core.Localization;
using VelriVio.Launcher.Core.Settings;

namespace VelriVio.Launcher.Core.Tests;

public sealed class PlayErrorsTests
{
    [Fact]
    public void A_Polish_player_gets_a_line_and_code_for_each_failure_and_Polish_plurals()
    {
        // CurrentUICulture is changed only inside the try and restored in finally, so later tests
        // on the same thread keep their culture.
        var ui = CultureInfo.CurrentUICulture;
        string lang;
        try
        {
            // No saved language: the OS list (empty off macOS) and then the UI culture decide.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pl-PL");
            lang = LauncherSettings.ResolveLanguage(null);
        }
        finally { CultureInfo.CurrentUICulture = ui; }
        // On macOS the OS's own preference list would decide instead.
        if (!OperatingSystem.IsMacOS()) Assert.Equal("pl", lang);

        // No Polish table ships: each key falls back to English.
        Assert.Equal(new PlayerError("mc-not-owned", Strings.T("en", "err.mc-not-owned")),
            PlayErrors.Describe(new MinecraftNotOwnedException(), lang));
        // The 409 is recognised by its problem-type URN, and the correlation id is appended as the
        // reference.
        Assert.Equal(new PlayerError("build-changed",
                "This server has a new version. Press Play again to update. (reference: corr-1)"),
            PlayErrors.Describe(new BackendException(409, "Conflict", "corr-1",
                "urn:velrivio:problem:build-not-current"), lang));
        // Describe returns a nullable error. Here the HTTP status from the exception is put into
        // the message.
        Assert.Equal("A download failed (HTTP 404). Please try again.",
            PlayErrors.Describe(new HttpRequestException("x", null, HttpStatusCode.NotFound), lang)!.Message);

        // Polish picks a branch by Plural.Category: 1 is one, 22 is few and 25 is many. # becomes
        // the count and {1} the second argument.
        const string files = "{0, plural, one {# plik} few {# pliki} many {# plików} other {# pliku}} z {1}";
        Assert.Equal(["1 plik z 3", "22 pliki z 3", "25 plików z 3"],
            new[] { 1, 22, 25 }.Select(n => Strings.Format("pl", files, n, 3)));
    }

    /// <summary>
    /// Worked rows: Polish 21 and 14 are many, while 104 is few because it ends in 4 and is outside
    /// 12–14. Ukrainian 21 is one but 11 is many. Russian -3 is few, the same as 3. Brazilian
    /// Portuguese puts 0 in one, and Chinese has only other.
    /// </summary>
    [Theory]
    [InlineData("pl", 1, "one"), InlineData("pl", 21, "many"), InlineData("pl", 14, "many"), InlineData("pl", 104, "few")]
    [InlineData("uk", 21, "one"), InlineData("uk", 11, "many"), InlineData("ru", -3, "few"), InlineData("ru", 0, "many")]
    [InlineData("pt-BR", 0, "one"), InlineData("fr", 2, "other"), InlineData("en", 0, "other"), InlineData("zh-CN", 1, "other")]
    public void Plural_category_follows_each_language_rule(string lang, long n, string category)
    {
        Assert.Equal(category, Plural.Category(lang, n));
        // Every category returned here must also be among the language's required categories, so
        // tables can be checked against it.
        Assert.Contains(category, Plural.Required(lang));
    }

    /// <summary>
    /// Row 1: braces nested in a branch stay literal, and {1} has no argument so it stays as text.
    /// Row 2: the =0 selector is not handled, and the whole text is returned unchanged instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("{0, plural, one {a {b}} other {c}} {1}", "a {b} {1}")]
    [InlineData("{0, plural, =0 {none} other {#}}", "{0, plural, =0 {none} other {#}}")]
    public void Format_keeps_nested_braces_and_passes_malformed_text_through(string text, string expected) =>
        Assert.Equal(expected, Strings.Format("pl", text, 1));

    /// <summary>
    /// Worked rows: the unknown saved "xx" is skipped. zh_TW.UTF-8 does not resolve, and pt_PT maps
    /// to pt-BR ahead of the uk-UA culture. A saved "UK " is trimmed and matched
    /// case-insensitively. An empty OS list lets the culture decide: zh-Hans-SG maps to zh-CN.
    /// fr-CA drops its region. The row with zh-Hant-HK and nb ends at en.
    /// </summary>
    [Theory]
    [InlineData("xx", new[] { "zh_TW.UTF-8", "pt_PT" }, "uk-UA", "pt-BR")]
    [InlineData("UK ", new[] { "de" }, "en-US", "uk")]
    [InlineData(null, new[] { "zh-Hant-HK", "nb" }, "zh-HK", "en")]
    [InlineData(null, new string[0], "zh-Hans-SG", "zh-CN")]
    [InlineData(null, new[] { "fr-CA" }, "en-US", "fr")]
    public void Language_resolution_prefers_saved_then_os_list_then_culture(
        string? saved, string[] preferred, string culture, string expected) =>
        Assert.Equal(expected, Languages.Resolve(saved, preferred, CultureInfo.GetCultureInfo(culture)).Code);

    /// <summary>
    /// Each row gives the exception, whether the player cancelled, the expected code (null means no
    /// error is shown) and a fragment the message must contain. One wrapped timeout is unwrapped,
    /// but two inner exceptions give "unexpected". A timeout-caused cancellation is shown as a
    /// timeout unless the player cancelled. The "about:blank" problem type falls back to "backend"
    /// and carries the title. Link-mismatch names that differ only in case get the sign-in wording;
    /// different names get the "signed in as" wording.
    /// </summary>
    public static TheoryData<Exception, bool, string?, string?> Failures => new()
    {
        { new AggregateException(new TimeoutException()), false, "timeout", null },
        { new AggregateException(new TimeoutException(), new IOException()), false, "unexpected", null },
        { new TaskCanceledException("t", new TimeoutException()), false, "timeout", null },
        { new TaskCanceledException("t", new TimeoutException()), true, null, null },
        { new IOException("x", 28), false, "disk-full", null },
        { new IOException("x", unchecked((int)0x80070020)), false, "file-in-use", null },
        { new IOException("write failed"), false, "io", null },
        { new HttpRequestException("no route"), false, "network", null },
        { new BackendException(503, "down", "c-9"), false, "server-error", "later. (reference: c-9)" },
        { new BackendException(418, "Teapot", "", "about:blank"), false, "backend", "Teapot" },
        { new LauncherException("Custom line for the player."), false, "launcher", "Custom line for the player." },
        { new MinecraftLinkMismatchException("Alex", "alex"), false, "mc-link-exists", "profile Alex. Sign in" },
        { new MinecraftLinkMismatchException("Alex", "Steve"), false, "mc-link-exists", "Alex, but you are signed in as Steve." },
        { new NotSupportedException("The JSON value is not supported."), false, "bad-response", null },
        { new UriFormatException(), false, "bad-url", "(expected one like https://" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Describe_maps_each_failure_kind_to_its_code(Exception ex, bool cancelled, string? code, string? text)
    {
        // Only the code is compared exactly; the message is checked by substring.
        var error = PlayErrors.Describe(ex, "uk", cancelled);
        Assert.Equal(code, error?.Code);
        if (text is not null) Assert.Contains(text, error!.Message);
    }
}
