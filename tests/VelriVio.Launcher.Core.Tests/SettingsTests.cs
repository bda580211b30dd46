/*
 * Checks how launcher settings are loaded, repaired and saved. The first load creates the file
 * with a GUID install id and the language resolved for a Polish OS. Later loads keep the id,
 * replace unknown languages and invalid ids, keep unknown fields, and leave an unparseable file as
 * it is. Pinned keys from the file are merged with built-in and revoked keys under a policy that
 * an environment variable switches. The per-install device id file is read, normalized and hashed.
 * Each test gets its own temp folder, which Dispose deletes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using VelriVio.Launcher.Core.Localization;
using VelriVio.Launcher.Core.Settings;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>Tests that change process-wide state (environment, log directory) run alone.</summary>
[CollectionDefinition("t2 process-wide state", DisableParallelization = true)]
public sealed class ProcessWideState;

/// <summary>
/// The class joins the non-parallel collection because it rewrites XDG_CONFIG_HOME and the
/// custom-pin variable, which AppDataDir and Load read and which any test running at the same time
/// would see change.
/// </summary>
[Collection("t2 process-wide state")]
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so every test gets its own folder and no settings file
    /// carries over between tests.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("vv-settings-").FullName;
    /// <summary>
    /// The cfg subfolder does not exist at first, so writing this path shows that Load creates
    /// missing parent folders itself.
    /// </summary>
    string SettingsFile => Path.Combine(_dir, "cfg", "settings.json");

    /// <summary>The launcher's resolution with a Polish OS and no saved choice.</summary>
    static string Resolve(string? saved) =>
        Languages.Resolve(saved, ["pl_PL.UTF-8"], CultureInfo.InvariantCulture).Code;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The null-forgiving operator assumes Load left a JSON document; a parse failure throws and
    /// fails the test.
    /// </summary>
    static JsonNode Read(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    [Fact]
    public void Load_creates_then_keeps_install_id_writes_back_language_and_applies_pin_policy()
    {
        // Both variables are saved, including null, so the finally block can put back exactly what
        // the rest of the run expects.
        var before = Environment.GetEnvironmentVariable(LauncherSettings.AllowCustomPinsEnv);
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // A new account has no config folder yet: the data folder is still made under it, not in the working folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "new-account"));
            // AppDataDir appends VelriVio to XDG_CONFIG_HOME even though new-account has not been
            // created.
            Assert.Equal(Path.Combine(_dir, "new-account", "VelriVio"), LauncherSettings.AppDataDir);

            // With the variable unset, custom pins in the file are not honoured, which the
            // assertion after the second load shows.
            Environment.SetEnvironmentVariable(LauncherSettings.AllowCustomPinsEnv, null);
            var first = LauncherSettings.Load(SettingsFile, Resolve);
            Assert.True(first.FirstRun);
            Assert.Equal("pl", first.Language);
            Assert.True(Guid.TryParse(first.AnalyticsInstallId, out _));
            // The new id is written to disk at once under the analyticsInstallId key, so later
            // loads can find it.
            Assert.Equal(first.AnalyticsInstallId, (string?)Read(SettingsFile)["analyticsInstallId"]);

            // The player's file now names an unknown language, an unknown field and a custom key.
            var json = Read(SettingsFile).AsObject();
            json["language"] = "xx";
            json["futureField"] = 7;
            json["pinnedKeys"] = new JsonObject { ["test-key"] = "AAAA" };
            File.WriteAllText(SettingsFile, json.ToJsonString());

            // The file now exists with a valid id, so this is not a first run, and the id carries
            // over unchanged.
            var second = LauncherSettings.Load(SettingsFile, Resolve);
            Assert.False(second.FirstRun);
            Assert.Equal(first.AnalyticsInstallId, second.AnalyticsInstallId);
            Assert.Equal("pl", second.Language);
            var written = Read(SettingsFile);
            // The resolved "pl" replaces "xx" in the file itself, not just in the returned object.
            Assert.Equal("pl", (string?)written["language"]);
            // Rewriting the file keeps fields Load does not know, so futureField still holds 7.
            Assert.Equal(7, (int)written["futureField"]!);
            // With custom pins disallowed, test-key is dropped and exactly the built-in key set
            // remains.
            Assert.Equal(BuiltinKeys.Active.Keys.Order(), second.PinnedKeys.Keys.Order());

            // With "1", the file's test-key survives next to every built-in key.
            Environment.SetEnvironmentVariable(LauncherSettings.AllowCustomPinsEnv, "1");
            var allowed = LauncherSettings.Load(SettingsFile, Resolve);
            Assert.Equal("AAAA", allowed.PinnedKeys["test-key"]);
            Assert.True(BuiltinKeys.Active.Keys.All(allowed.PinnedKeys.ContainsKey));
        }
        finally
        {
            // Restoring in finally keeps a failed assertion from leaking these values into the
            // other tests of the collection.
            Environment.SetEnvironmentVariable(LauncherSettings.AllowCustomPinsEnv, before);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }

    [Fact]
    public void Load_keeps_a_broken_file_and_writes_both_a_new_id_and_the_language_into_one_file()
    {
        // The cfg folder must exist before the broken file can be written there.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ not json");
        // An unparseable file still yields usable settings with the resolved language. FirstRun is
        // false because a file was present.
        var broken = LauncherSettings.Load(SettingsFile, Resolve);
        Assert.False(broken.FirstRun);
        Assert.Equal("pl", broken.Language);
        // The broken text is not overwritten, so the player's file survives byte for byte.
        Assert.Equal("{ not json", File.ReadAllText(SettingsFile));

        // An invalid id and an unknown language under another capitalization: both are fixed.
        File.WriteAllText(SettingsFile, """{"LANGUAGE":"xx","analyticsInstallId":"nope","ramMb":2048}""");
        // "nope" is not a GUID, so a new id is made and the load counts as a first run. LANGUAGE
        // with another capitalization is still recognized as the language field and replaced, and
        // ramMb 2048 is read.
        var fixedUp = LauncherSettings.Load(SettingsFile, Resolve);
        Assert.True(fixedUp.FirstRun);
        Assert.Equal(2048, fixedUp.RamMb);
        var written = Read(SettingsFile).AsObject();
        // Exactly three keys after the rewrite means the uppercase LANGUAGE key was replaced
        // rather than kept next to "language". Both fixes landed in one written file.
        Assert.Equal(["analyticsInstallId", "language", "ramMb"], written.Select(p => p.Key).Order());
        Assert.Equal("pl", (string?)written["language"]);
        Assert.Equal(fixedUp.AnalyticsInstallId, (string?)written["analyticsInstallId"]);
        Assert.True(Guid.TryParse(fixedUp.AnalyticsInstallId, out _));
    }

    [Fact]
    public void Pin_policy_lets_builtin_keys_win_and_never_keeps_a_revoked_key()
    {
        var builtin = new Dictionary<string, string> { ["shipped"] = "BUILTIN", ["old"] = "OLD" };
        var revoked = new HashSet<string> { "old", "bad" };
        var settings = new LauncherSettings
        {
            PinnedKeys = new() { ["shipped"] = "FROM-FILE", ["bad"] = "X", ["mine"] = "MINE" }
        };
        // This keeps a reference to the dictionary as it came from the file, to see whether the
        // policy changes it in place.
        var fromFile = settings.PinnedKeys;

        // With custom pins allowed, "shipped" takes the built-in value and "mine" is kept. "bad"
        // is dropped as revoked, and "old" is dropped too even though it is built in, so the
        // result is {shipped: BUILTIN, mine: MINE}.
        LauncherSettings.ApplyPinPolicy(settings, true, builtin, revoked);
        Assert.Equal(new Dictionary<string, string> { ["shipped"] = "BUILTIN", ["mine"] = "MINE" },
            settings.PinnedKeys);
        // The original dictionary still holds FROM-FILE, so ApplyPinPolicy assigned a new
        // dictionary instead of editing the one it got.
        Assert.Equal("FROM-FILE", fromFile["shipped"]);

        settings.PinnedKeys = fromFile;
        // With custom pins disallowed, only non-revoked built-ins remain, here just {shipped:
        // BUILTIN}.
        LauncherSettings.ApplyPinPolicy(settings, false, builtin, revoked);
        Assert.Equal(new Dictionary<string, string> { ["shipped"] = "BUILTIN" }, settings.PinnedKeys);
    }

    [Fact]
    public void Install_device_id_is_created_once_and_only_its_hash_is_sent()
    {
        // The id is 32 lowercase hex characters, and the second call reads the same value back
        // from the file.
        var id = InstallDevice.LoadOrCreate(_dir);
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, InstallDevice.LoadOrCreate(_dir));
        // The header is the lowercase hex SHA-256 of the id's UTF-8 bytes, so the raw id never
        // appears in it.
        var header = InstallDevice.HeaderFor(_dir);
        Assert.Equal(Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id))), header);
        Assert.DoesNotContain(id, header);

        var path = Path.Combine(_dir, InstallDevice.FileName);
        // Uppercase hex with a newline is the same secret; anything else is replaced and saved.
        File.WriteAllText(path, id.ToUpperInvariant() + "\n");
        // Uppercase hex with a trailing newline normalizes back to the same lowercase id.
        Assert.Equal(id, InstallDevice.LoadOrCreate(_dir));
        File.WriteAllText(path, "cut-off");
        // Unreadable content gets a fresh id, and the file then holds exactly that id with no
        // newline.
        var fresh = InstallDevice.LoadOrCreate(_dir);
        Assert.NotEqual(id, fresh);
        Assert.Equal(fresh, File.ReadAllText(path));
    }
}
