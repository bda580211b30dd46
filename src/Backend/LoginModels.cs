/*
 * Holds the request and response records for sign-in, plus a proof-of-work solver. Solve tries
 * nonces 0, 1, 2 and so on, hashing "challenge:nonce" with SHA-256. It returns the first decimal
 * nonce whose hash has at least the given number of leading zero bits.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Backend;

public sealed record LoginBody(
    string Login,
    string Password,
    string? TotpCode = null,
    string? RecoveryCode = null,
    string? EmailCode = null,
    PowSolutionDto? Pow = null);

public sealed record LauncherTokenBody(string Code, string CodeVerifier);

public sealed record PowSolutionDto(string Challenge, string Nonce);

public sealed record PowChallenge(string Challenge, int Difficulty);

public sealed record LoginResult(bool Done, string? Method = null, IReadOnlyList<string>? Methods = null)
{
    public static LoginResult Success { get; } = new(true);
}

public sealed record SecondFactor(SecondFactorKind Kind, string Code);

public static class PowSolver
{
    public static string Solve(string challenge, int difficulty, CancellationToken ct = default)
    {
        for (long n = 0; ; n++)
        {
            // Checks for cancellation only once every 65536 nonces, which keeps the hot loop
            // cheap.
            if ((n & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            var s = n.ToString();
            var b = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(challenge + ":" + s));
            if (LeadingZeroBits(b) >= difficulty) return s;
        }
    }

    public static int LeadingZeroBits(byte[] h)
    {
        var c = 0;
        foreach (var b in h)
        {
            if (b == 0) { c += 8; continue; }
            // The byte widens to a 32-bit value, so 24 of the counted zeros are padding. For
            // example, bytes 0x00 then 0x1F give 8 + (27 − 24) = 11.
            c += System.Numerics.BitOperations.LeadingZeroCount(b) - 24; return c;
        }
        return c;
    }
}

public sealed record LocalizedText(string En, string Uk)
{
    /// <summary>
    /// Picks Uk for "uk" and En for anything else. An empty or null choice falls back to En, then
    /// to Uk when En is null, else to "".
    /// </summary>
    public string Pick(string lang) =>
        (lang == "uk" ? Uk : En) is { Length: > 0 } s ? s : (En ?? Uk ?? "");
}
