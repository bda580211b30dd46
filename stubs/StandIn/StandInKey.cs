// The stand-in's own Ed25519 signing key: a test key that exists only in stubs/. The launcher trusts it
// its own way (pinnedKeys in settings.json with UC_ALLOW_CUSTOM_PINNED_KEYS=1), or a test hands
// PinnedKeys to ManifestVerifier / UpdateTrust.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using VelriVio.Launcher.Core;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Manifest;

namespace VelriVio.StandIn;

public static class StandInKey
{
    public const string KeyId = "standin-test-key";
    private const string Seed = "lD4i4qffUKvmB0HzWBh8sA225pmrlL508N9b56YaABY=";
    private static readonly Ed25519PrivateKeyParameters Private = new(Convert.FromBase64String(Seed), 0);

    /// <summary>The public key, base64, as settings.json's pinnedKeys and the keys endpoint carry it.</summary>
    public static string PublicKey => Convert.ToBase64String(Private.GeneratePublicKey().GetEncoded());

    /// <summary>{keyId: publicKey}, the form LauncherSettings.PinnedKeys and ManifestVerifier.FromBase64 take.</summary>
    public static IReadOnlyDictionary<string, string> PinnedKeys => new Dictionary<string, string> { [KeyId] = PublicKey };

    /// <summary>Signs <paramref name="document"/> (serialized with the library's JSON options) under
    /// <paramref name="prefix"/>: Ed25519 over the prefix and the JCS form of the document.</summary>
    public static SignedManifest Sign(object document, string prefix)
    {
        var element = JsonSerializer.SerializeToElement(document, Json.Options);
        var canonical = CanonicalJson.Canonicalize(element);
        var message = Encoding.UTF8.GetBytes(prefix).Concat(canonical).ToArray();
        var signer = new Ed25519Signer();
        signer.Init(true, Private);
        signer.BlockUpdate(message, 0, message.Length);
        var signature = new ManifestSignature(KeyId, "ed25519", Convert.ToBase64String(signer.GenerateSignature()), prefix);
        return new SignedManifest(element, Convert.ToHexStringLower(SHA256.HashData(canonical)), CanonicalJson.Id, signature);
    }
}
