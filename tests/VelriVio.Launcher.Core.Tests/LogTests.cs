using System.Text;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Tests;

[Collection("t2 process-wide state")]
public sealed class LogTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("vv-log-").FullName;
    static readonly DateTimeOffset Now = new(2025, 3, 20, 10, 0, 0, TimeSpan.FromHours(2));

    public LogTests() => LauncherLog.Configure(_dir, () => Now);

    public void Dispose()
    {
        LauncherLog.Configure(null);
        Directory.Delete(_dir, true);
    }

    static string Unique() => Guid.NewGuid().ToString("N");

    [Fact]
    public void A_registered_secret_written_to_the_log_leaves_the_machine_masked_and_capped()
    {
        var token = Unique();
        var nested = Unique();
        // A token response as the sign-in code registers it: every string value is stored.
        SecretRegistry.Add($$$"""{"access_token":"{{{token}}}","extra":{"id":"{{{nested}}}"}}""");
        var lines = new List<string>();
        using (LauncherLog.Capture(lines.Add))
            LauncherLog.Warn($"Session refreshed for SteveBuilder with {token} and {nested}");

        Assert.Equal(Path.Combine(_dir, "launcher-20250320.log"), LauncherLog.CurrentFile);
        var log = File.ReadAllText(LauncherLog.CurrentFile);
        Assert.StartsWith("2025-03-20 10:00:00.000 +02:00 WARN Session refreshed", log);
        Assert.Contains(token, lines.Single());

        var report = CrashRedactor.Cap(CrashRedactor.Redact(log + new string('x', 5000), [], ["stevebuilder"]), 2048);
        Assert.DoesNotContain(token, report);
        Assert.DoesNotContain(nested, report);
        Assert.Contains("for <player> with [REDACTED] and [REDACTED]", report);
        Assert.True(Encoding.UTF8.GetByteCount(report) <= 2048);
        Assert.Contains("[... truncated by the VelriVio launcher ...]", report);
        Assert.EndsWith("xxxx", report);
    }

    [Fact]
    public void Log_prunes_files_older_than_fourteen_days_and_stops_at_the_size_cap()
    {
        foreach (var day in new[] { "20250305", "20250306", "20250101" })
            File.WriteAllText(Path.Combine(_dir, $"launcher-{day}.log"), "");
        File.WriteAllText(Path.Combine(_dir, "launcher-old.log"), "");
        LauncherLog.Info("first");
        Assert.Equal(["launcher-20250306.log", "launcher-20250320.log", "launcher-old.log"],
            Directory.GetFiles(_dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        using (var f = File.OpenWrite(LauncherLog.CurrentFile)) f.SetLength(LauncherLog.MaxFileBytes + 1);
        LauncherLog.Info("dropped");
        Assert.Equal(LauncherLog.MaxFileBytes + 1, new FileInfo(LauncherLog.CurrentFile).Length);
    }

    [Theory]
    [InlineData("Authorization: Bearer abcdefghijklmnop1234", "Authorization: [REDACTED] [REDACTED]")]
    [InlineData("java --accessToken eyJabc.def --uuid 1234abcd --width 854", "java --accessToken [REDACTED] --uuid [REDACTED] --width 854")]
    [InlineData("{\"refreshToken\": \"r-1\", \"xuid\": \"2535412345678901\"}", "{\"refreshToken\": \"[REDACTED]\", \"xuid\": \"[REDACTED]\"}")]
    [InlineData("UC_LAUNCH_AUTHORIZATION=la-1 started", "UC_LAUNCH_AUTHORIZATION=[REDACTED] started")]
    [InlineData("cb?code=AbCdEfGhIjKlMnOpQr&errorcode=ABCDEFGHIJKLMNOPQRS", "cb?code=[REDACTED]&errorcode=ABCDEFGHIJKLMNOPQRS")]
    [InlineData("XBL3.0 x=123;eyJhbGciOi", "[REDACTED]")]
    [InlineData("at /home/alice/.game and C:\\Users\\Bob\\x", "at /home/<user>/.game and C:\\Users\\<user>\\x")]
    [InlineData("mail a.b@example.org from 10.1.2.3 via 127.0.0.1 at 12:34:56", "mail <email> from <ip> via 127.0.0.1 at 12:34:56")]
    [InlineData("peer fe80::1%eth0 and 2001:db8:0:0:0:0:2:1", "peer <ip> and <ip>")]
    [InlineData("MyPC crashed for mypc2 (mypc)", "<player> crashed for mypc2 (<player>)")]
    public void Redact_removes_credentials_identity_and_location_by_shape(string text, string expected) =>
        Assert.Equal(expected, CrashRedactor.Redact(text, [], ["MYPC"]));

    [Fact]
    public void Redact_masks_given_values_and_keeps_short_or_url_registrations_out()
    {
        var url = "https://host.example/a-long-private-path";
        SecretRegistry.Add("short-1", url, "has a space inside it");
        Assert.DoesNotContain(url, SecretRegistry.Snapshot());
        Assert.DoesNotContain("short-1", SecretRegistry.Snapshot());
        // A value passed by the caller is masked from 6 characters; the longer one goes first.
        Assert.Equal("[REDACTED] [REDACTED] short-1 " + url,
            CrashRedactor.Redact("abcdef123 abcdef short-1 " + url, ["abcdef", "abcdef123", "abc"], []));
    }

    [Fact]
    public void Cap_cuts_at_a_character_boundary_and_keeps_small_text()
    {
        var small = "kept as is";
        Assert.Same(small, CrashRedactor.Cap(small, 100));
        var emoji = string.Concat(Enumerable.Repeat("😀", 100));
        var capped = CrashRedactor.Cap(emoji, 201);
        Assert.True(Encoding.UTF8.GetByteCount(capped) <= 201);
        // A half pair would not survive the round trip through UTF-8.
        Assert.Equal(capped, Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(capped)));
        Assert.StartsWith("😀", capped);
        Assert.EndsWith("😀", capped);
    }

    [Fact]
    public void HsErr_blocks_are_surveyed_and_system_libraries_cut_with_counts()
    {
        var sb = new StringBuilder("# A fatal error has been detected\n");
        sb.Append("Register to memory mapping:\n");
        for (var i = 0; i < 130; i++) sb.Append($"RAX=0x{i:x}\n");
        sb.Append("Compiled method (c2) 123\n");
        for (var i = 0; i < 30; i++) sb.Append($" insts {i}\n");
        sb.Append("--------------- P R O C E S S ---------------\n");
        sb.Append("Dynamic libraries:\n0x1 \t/opt/game/libgame.dylib\n");
        for (var i = 0; i < 25; i++) sb.Append($"0x2 \t/usr/lib/libsys{i}.dylib\n");
        sb.Append("\nVM Arguments:\n");

        var lines = HsErrCompactor.Compact(sb.ToString()).Split('\n');
        Assert.Contains("RAX=0x77", lines);
        Assert.DoesNotContain("RAX=0x78", lines);
        Assert.Equal("[... 10 lines of this block left out by the VelriVio launcher ...]",
            lines[Array.IndexOf(lines, "Compiled method (c2) 123") - 1]);
        Assert.Contains(" insts 23", lines);
        Assert.DoesNotContain(" insts 24", lines);
        Assert.Contains("[... 6 lines of this block left out by the VelriVio launcher ...]", lines);
        Assert.Contains("0x1 \t/opt/game/libgame.dylib", lines);
        Assert.Contains("0x2 \t/usr/lib/libsys19.dylib", lines);
        Assert.DoesNotContain("0x2 \t/usr/lib/libsys20.dylib", lines);
        Assert.Contains("[... 5 more macOS system libraries (/System/Library, /usr/lib) left out by the VelriVio launcher ...]", lines);
        Assert.Equal("VM Arguments:", lines[^2]);
    }
}
