/*
 * Defines the launcher's exception hierarchy. Every type derives from LauncherException, so
 * catching that one base handles all launcher failures. The sealed subclasses name the specific
 * cause, and the link, Java and download exceptions also carry data: profile names, a correlation
 * id, the resolved Java path or the inner exception.
 */
namespace VelriVio.Launcher.Core;

/// <summary>
/// The inner exception defaults to null, so subclasses can pass only a message.
/// </summary>
public class LauncherException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class IntegrityException(string message) : LauncherException(message);

public sealed class UnsafePathException(string message) : LauncherException(message);

public sealed class ManifestVerificationException(string message) : LauncherException(message);

/// <summary>The server has no published build yet.</summary>
public sealed class NoBuildException() : LauncherException("This server has no published build yet.");

/// <summary>The server is under maintenance.</summary>
public sealed class ServerMaintenanceException() : LauncherException("Server is under maintenance.");

public sealed class MinecraftLinkMismatchException : LauncherException
{
    /// <summary>
    /// Only linkedName is required; SignedInName stays null when the caller does not supply it.
    /// </summary>
    public MinecraftLinkMismatchException(string linkedName, string? signedInName = null)
        : base("A different Minecraft profile is already linked to this account.")
    {
        LinkedName = linkedName;
        SignedInName = signedInName;
    }

    public string LinkedName { get; }

    public string? SignedInName { get; }
}

public sealed class MinecraftLinkInvalidException : LauncherException
{
    public MinecraftLinkInvalidException(string correlationId)
        : base("The Minecraft link request was refused by the server (validation).")
    {
        CorrelationId = correlationId;
    }

    public string CorrelationId { get; }
}

public sealed class InvalidManifestException(string message) : LauncherException(message);

/// <summary>java/javaw was missing or failed to start; carries the resolved path.</summary>
public sealed class JavaStartException(string message, string javaPath) : LauncherException(message)
{
    public string JavaPath { get; } = javaPath;
}

/// <summary>User-facing text for download failures.</summary>
public sealed class DownloadDataException : LauncherException
{
    /// <summary>
    /// Unlike the base class, this constructor requires inner, so the underlying failure always
    /// stays attached.
    /// </summary>
    public DownloadDataException(string message, Exception inner) : base(message, inner)
    {
    }
}
