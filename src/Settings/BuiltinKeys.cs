using System.Diagnostics.CodeAnalysis;

namespace VelriVio.Launcher.Core.Settings;

/// <remarks>
/// <para>
/// The public keys this build of the launcher was published with, the ones it
/// checks the backend's manifest and its update feed against.
/// </para>
/// <para>
/// For updates the manifest's keys come first; an offline key whose KeyId
/// collides with one of them is skipped rather than overwriting it.
/// </para>
/// </remarks>
public static class BuiltinKeys
{
    /// <summary>
    /// KeyIds compare ordinally, so ids that differ only in case are different keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Manifest =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "mk-prod-e87c0f59fed60740", "o9TfkG70joNgeejJfNz+Mq9m8cBnFIH/D23OAblj71U=" },
        };

    /// <summary>
    /// The KeyIds nothing of this build may be verified under any more.
    /// </summary>
    public static readonly IReadOnlySet<string> Revoked =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The manifest's keys with this build's offline keys added where their KeyId is not taken, revoked ones left out.</summary>
    public static IReadOnlyDictionary<string, string> ForUpdates(
        IReadOnlyDictionary<string, string> manifestKeys) =>
        Without(manifestKeys.Concat(Offline.Where(k => !manifestKeys.ContainsKey(k.Key)))
            .ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal), Revoked);

    /// <summary>The built-in manifest keys from which the revoked keys are left out.</summary>
    public static IReadOnlyDictionary<string, string> Active => Without(Manifest, Revoked);

    /// <summary>
    /// Extra keys trusted for updates beside the manifest's own.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Offline =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Builds a new dictionary and leaves the input as it is. A revoked id that is not among the
    /// keys has no effect.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Without(
        IReadOnlyDictionary<string, string> keys,
        IReadOnlySet<string> revoked) =>
        keys.Where(k => !revoked.Contains(k.Key))
            .ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal);
}
