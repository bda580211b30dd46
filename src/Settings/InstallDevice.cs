using System.Security.Cryptography;
using System.Text;

namespace VelriVio.Launcher.Core.Settings;

/// <summary>
/// The opaque device identifier that lets the backend tell one install from another.
///
/// The install's secret never leaves this machine: the launcher hashes it
/// (<see cref="HeaderValue"/>) and sends only the hash, inside
/// <see cref="HeaderName"/>. The secret is a random 128-bit value stored under
/// the launcher's data directory, not in the settings file, so it survives a
/// settings reset.
/// </summary>
public static class InstallDevice
{
    /// <summary>The header carrying the opaque device identifier.</summary>
    public const string HeaderName = "X-UC-Device";

    /// <summary>The file under the launcher's data directory holding the secret.</summary>
    public const string FileName = "install-id";

    /// <summary>
    /// Hashes the install identifier into the opaque string sent as <see cref="HeaderName"/>.
    /// </summary>
    public static string HeaderValue(string installId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(installId)));

    /// <summary>The opaque device identifier for the install held under this data directory.</summary>
    public static string HeaderFor(string dataDir) =>
        HeaderValue(LoadOrCreate(dataDir));

    /// <summary>
    /// The install's secret, created on first use and served from the file after.
    /// A file that is unreadable or holds no valid secret is replaced by a new one;
    /// a failure to save it is logged and the new value still serves this session.
    /// </summary>
    public static string LoadOrCreate(string dataDir)
    {
        // The secret is stored as plain text in this file: 32 hex characters with nothing else.
        var path = Path.Combine(dataDir, FileName);
        try
        {
            // Normalize trims and lowercases, so a trailing newline or uppercase hex still loads.
            // Any other content falls through and is replaced.
            if (File.Exists(path) && Normalize(File.ReadAllText(path)) is { } existing)
                return existing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logged and not thrown. A new id is made below, which changes this install's header.
            VelriVio.Launcher.Core.Diagnostics.LauncherLog.Warn(
                "Install id unreadable, a new one is generated", ex);
        }
        var fresh = NewId();
        try
        {
            Directory.CreateDirectory(dataDir);
            // Written beside the target and moved over it, so a write that dies
            // part way cannot leave a secret file the next start reads as cut off.
            var temp = path + ".tmp";
            File.WriteAllText(temp, fresh);
            // overwrite: true also replaces an existing file that failed to load.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The value still serves this session.
            VelriVio.Launcher.Core.Diagnostics.LauncherLog.Warn(
                "Could not save the install id", ex);
        }
        // Returned even when the save failed, so the next start makes a different id.
        return fresh;
    }

    /// <summary>A fresh device identifier: 128 random bits as lowercase hex.</summary>
    public static string NewId() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private static string? Normalize(string text)
    {
        var id = text.Trim().ToLowerInvariant();
        // 32 hex digits are the 16 bytes NewId produces. Lowercasing makes "AB.." and "ab.." hash
        // to the same header value.
        return id.Length == 32 && id.All(Uri.IsHexDigit) ? id : null;
    }
}
