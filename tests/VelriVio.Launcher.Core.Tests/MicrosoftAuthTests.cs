using VelriVio.Launcher.Core.Auth;
using VelriVio.StandIn;

namespace VelriVio.Launcher.Core.Tests;

/// <summary>Job M1 against the Microsoft / Xbox / Minecraft stand-in.</summary>
public sealed class MicrosoftAuthTests(StandInFixture fx) : IClassFixture<StandInFixture>, IDisposable
{
    readonly HttpClient _http = new();
    MicrosoftServices Ms => fx.Server.Microsoft;

    public void Dispose() => _http.Dispose();

    [Fact]
    public async Task M1_device_code_to_stored_session_silent_restart_and_licence_check()
    {
        var secrets = new TestSecrets();
        DeviceCode? shown = null;
        var player = "alex";
        var polls = 0;
        // The player approves the code on the verification page while the launcher polls (the first poll is
        // still pending).
        async Task Delay(TimeSpan _, CancellationToken ct)
        {
            if (++polls == 2) (await _http.GetAsync($"{shown!.VerificationUri}?code={shown.UserCode}&account={player}", ct)).EnsureSuccessStatusCode();
        }
        var auth = new MicrosoftAuthService(_http, secrets, Ms.Endpoints, delay: Delay);

        // alex does not own the game: the licence check refuses the sign-in.
        shown = await auth.StartDeviceCodeAsync();
        await Assert.ThrowsAsync<MinecraftNotOwnedException>(() => auth.CompleteDeviceCodeAsync(shown));
        auth.SignOut();
        Assert.False(auth.HasStoredLogin);

        Ms.MarkOwner("Steve_VV");
        (player, polls) = ("steve", 0);
        shown = await auth.StartDeviceCodeAsync();
        var session = await auth.CompleteDeviceCodeAsync(shown);
        Assert.Equal(MicrosoftServices.Accounts.Single(a => a.Login == "steve"), new MicrosoftAccount("steve", session.Uuid, session.Username));

        // A restart reuses the stored session; without it, the stored refresh token rebuilds the chain silently.
        var restarted = new MicrosoftAuthService(_http, secrets, Ms.Endpoints);
        Assert.True(restarted.HasStoredLogin);
        Assert.Equal(session, await restarted.TrySilentAsync());
        restarted.DropMinecraftSession();
        var fresh = (await restarted.TrySilentAsync())!;
        Assert.Equal(session.Uuid, fresh.Uuid);
        Assert.NotEqual(session.AccessToken, fresh.AccessToken);
        Assert.Equal(fresh, await restarted.ValidateForLaunchAsync(fresh));
    }

    [Theory]
    [InlineData("alex", false, typeof(MinecraftNotOwnedException))]
    [InlineData("newcomer", true, typeof(MinecraftNoProfileException))]
    [InlineData(null, false, null)] // a token Minecraft services reject, and no refresh token to rebuild from
    public async Task Launch_check_refuses_a_non_owner_a_missing_profile_and_a_rejected_token(string? login, bool owner, Type? expected)
    {
        if (owner) Ms.MarkOwner(login!);
        var token = login is null ? "not-issued" : Ms.IssueMinecraftToken(login);
        var secrets = new TestSecrets();
        var session = new MinecraftSession("Player", Guid.NewGuid().ToString("N"), token, DateTimeOffset.UtcNow.AddHours(20));
        secrets.Set(MicrosoftAuthService.SessionKey, System.Text.Json.JsonSerializer.Serialize(session));
        var auth = new MicrosoftAuthService(_http, secrets, Ms.Endpoints);

        var result = default(MinecraftSession);
        var error = await Record.ExceptionAsync(async () => result = await auth.ValidateForLaunchAsync(session));
        Assert.Equal(expected, error?.GetType());
        Assert.Null(result);
        Assert.Null(secrets.Get(MicrosoftAuthService.SessionKey)); // the refused session is dropped
    }
}
