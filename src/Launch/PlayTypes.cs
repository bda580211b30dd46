using VelriVio.Launcher.Core.Auth;
using VelriVio.Launcher.Core.Download;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// Derives from AuthException, so handlers catching that type also catch this one.
/// </summary>
public sealed class MicrosoftSignInRequiredException : AuthException
{
    public MicrosoftSignInRequiredException()
        : base("Sign in with Microsoft (press Play) before the game files can be downloaded.")
    {
    }
}

/// <summary>
/// Receipt that the license was confirmed for the given <see cref="Session"/>.
/// Can only be created through the internal <c>From</c> factory.
/// </summary>
public sealed class ConfirmedLicense
{
    public MinecraftSession Session { get; }

    private ConfirmedLicense(MinecraftSession session) => Session = session;

    /// <summary>
    /// Internal, so only code in this assembly can issue a receipt; callers elsewhere can only pass
    /// one along.
    /// </summary>
    internal static ConfirmedLicense From(MinecraftSession session) => new(session);
}

/// <summary>One observable pipeline step; the <see cref="Transfer"/> snapshot is the current file download, if any.</summary>
public sealed record PlayProgress(string Stage, double? Fraction = null, TransferSnapshot? Transfer = null);
