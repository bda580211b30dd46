/*
 * Builds a canonical byte form of a JSON manifest and checks an Ed25519 signature over a fixed
 * text prefix followed by those bytes, using public keys looked up by key id. CanonicalJson writes
 * a JsonElement recursively with ordinally sorted object keys, minimal string escaping and numbers
 * copied as their raw source text. ManifestVerifier rejects unsupported settings, finds the
 * signer's pinned key, rebuilds the signed message and runs the Ed25519 check. VerifyAndParse
 * parses the manifest only after the signature passes, and can also require a given build id.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using VelriVio.Launcher.Core.Backend;

namespace VelriVio.Launcher.Core.Manifest;

public static class CanonicalJson
{
    /// <summary>
    /// The canonicalization a signed manifest may declare; Verify accepts this value or no
    /// declaration at all.
    /// </summary>
    public const string Id = "jcs-rfc8785";

    /// <summary>JSON canonicalization with ordinally sorted keys, escaped strings and raw number text.</summary>
    public static byte[] Canonicalize(System.Text.Json.JsonElement element)
    {
        var sb = new StringBuilder();
        Write(sb, element);
        // UTF8Encoding(false) emits no byte-order mark, so the bytes are exactly the serialized
        // text; a leading BOM would change the signed message.
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    private static void Write(StringBuilder sb, System.Text.Json.JsonElement e)
    {
        switch (e.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                sb.Append('{');
                // Keys are sorted before writing so output does not depend on source property
                // order, e.g. {"b":1,"a":2} becomes {"a":2,"b":1}; no whitespace is ever emitted.
                var props = e.EnumerateObject().ToList();
                // Ordering compares UTF-16 code units, which ordinal string comparison matches.
                props.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                for (var i = 0; i < props.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, props[i].Name);
                    sb.Append(':');
                    Write(sb, props[i].Value);
                }
                sb.Append('}');
                break;
            // Array element order is significant and kept as is; only commas are inserted between
            // items.
            case System.Text.Json.JsonValueKind.Array:
                sb.Append('[');
                var first = true;
                foreach (var item in e.EnumerateArray())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            case System.Text.Json.JsonValueKind.String:
                WriteString(sb, e.GetString()!);
                break;
            case System.Text.Json.JsonValueKind.Number:
                // Numbers are copied exactly as written, so 1.0 and 1 produce different bytes and
                // a signature over one will not verify the other.
                sb.Append(e.GetRawText());
                break;
            case System.Text.Json.JsonValueKind.True: sb.Append("true"); break;
            case System.Text.Json.JsonValueKind.False: sb.Append("false"); break;
            case System.Text.Json.JsonValueKind.Null: sb.Append("null"); break;
            // Reached only by JsonValueKind.Undefined, for example a default JsonElement.
            default:
                throw new LauncherException("Unsupported JSON value in manifest");
        }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}

/// <summary>
/// Verifies Ed25519-signed build manifests against launcher-pinned public keys.
/// Wire convention (mirrors the backend signing scheme): the detached signature is
/// Ed25519 over the UTF-8 bytes of <see cref="Prefix"/> followed by the
/// canonicalization of the `manifest` member. Signature objects are
/// { keyId, algorithm, value (base64), signedMessagePrefix? }.
/// </summary>
public sealed class ManifestVerifier
{
    /// <summary>
    /// A signature made over one prefix fails verification under the other, so manifest and
    /// launcher-update messages signed with the same key cannot be swapped.
    /// </summary>
    public const string Prefix = "velrivio.manifest.v1\n";
    public const string UpdatePrefix = "velrivio.launcher-update.v1\n";
    /// <summary>
    /// Key id mapped to raw Ed25519 public key bytes; an empty map makes every Verify call throw.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _pinned;

    public ManifestVerifier(IReadOnlyDictionary<string, byte[]> pinnedKeys) => _pinned = pinnedKeys;

    /// <summary>
    /// Convert throws FormatException if any value is not base64; key lengths are checked only when
    /// Verify uses that key.
    /// </summary>
    public static ManifestVerifier FromBase64(IReadOnlyDictionary<string, string> keys) =>
        new(keys.ToDictionary(k => k.Key, k => Convert.FromBase64String(k.Value)));

    public BuildManifest VerifyAndParse(SignedManifest signed, string? expectedBuildId = null)
    {
        // Verification runs before Parse so an unsigned or altered manifest never becomes a
        // BuildManifest.
        Verify(signed);
        var manifest = signed.Parse();
        // A null expectedBuildId skips the check; otherwise the comparison is ordinal and
        // case-sensitive.
        if (expectedBuildId is not null && manifest.BuildId != expectedBuildId)
            throw new ManifestVerificationException("Manifest build id does not match the requested build");
        return manifest;
    }

    /// <summary>
    /// Uses the manifest prefix; update checks pass UpdatePrefix to the overload below.
    /// </summary>
    public void Verify(SignedManifest signed) => Verify(signed, Prefix);

    public void Verify(SignedManifest signed, string prefix)
    {
        if (_pinned.Count == 0)
            throw new ManifestVerificationException("No pinned manifest signing keys configured");
        // A missing canonicalization is treated as CanonicalJson.Id.
        if (signed.Canonicalization is not null && signed.Canonicalization != CanonicalJson.Id)
            throw new ManifestVerificationException("Unsupported canonicalization: " + signed.Canonicalization);

        var sig = signed.Signature ?? throw new ManifestVerificationException("Manifest is unsigned");
        // Algorithm match ignores case, so "Ed25519" is accepted too.
        if (!string.Equals(sig.Algorithm, "ed25519", StringComparison.OrdinalIgnoreCase))
            throw new ManifestVerificationException("Unsupported signature algorithm: " + sig.Algorithm);
        // The prefix field is optional, but when present it must equal the expected prefix
        // exactly.
        if (sig.SignedMessagePrefix is not null && sig.SignedMessagePrefix != prefix)
            throw new ManifestVerificationException("Unexpected signed message prefix");
        if (!_pinned.TryGetValue(sig.KeyId, out var publicKey))
            throw new ManifestVerificationException("Manifest signed by unknown key '" + sig.KeyId + "'");
        // 32 bytes is the Ed25519 public key size, as 64 is the signature size checked below.
        if (publicKey.Length != 32)
            throw new ManifestVerificationException("Pinned key has invalid length");

        byte[] signature;
        try { signature = Convert.FromBase64String(sig.Value); }
        catch (FormatException) { throw new ManifestVerificationException("Signature is not valid base64"); }
        if (signature.Length != 64)
            throw new ManifestVerificationException("Signature has invalid length");

        // Message is the UTF-8 prefix immediately followed by the canonical manifest bytes; the
        // prefix's trailing newline is the only separator.
        var message = Encoding.UTF8.GetBytes(prefix).Concat(CanonicalJson.Canonicalize(signed.Manifest)).ToArray();
        var verifier = new Ed25519Signer();
        // Init(false, ...) puts the signer in verification mode; offset 0 reads the key from the
        // start of the array.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        if (!verifier.VerifySignature(signature))
            throw new ManifestVerificationException("Manifest signature is invalid");
    }
}
