using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Text.Json;
using VelriVio.Launcher.Core.Backend;
using VelriVio.Launcher.Core.Manifest;

namespace VelriVio.Launcher.Core.Update;

/// <summary>Verify ed25519 signatures against pinned public keys (32 raw
/// bytes) over the signed message.</summary>
/// <remarks>The signed message is the RFC 8785 canonical body prefixed
/// with the role prefix. That prefix separates roles, so a manifest signature
/// cannot be replayed as a key-revocations one.</remarks>
public sealed class UpdateTrust
{
    /// <summary>Role prefix for the signed key-revocations document.</summary>
    public const string RevocationsPrefix = "velrivio.launcher-revocations.v1\n";

    public UpdateTrustState State { get; }

    private readonly IReadOnlyDictionary<string, byte[]> _pinned;
    private readonly IReadOnlySet<string> _offline;
    private readonly string? _statePath;
    private readonly object _gate = new();

    public UpdateTrust(IReadOnlyDictionary<string, byte[]> pinned, IReadOnlySet<string> offlineKeyIds,
        string? statePath = null, UpdateTrustState? state = null)
    {
        _pinned = pinned;
        _offline = offlineKeyIds;
        _statePath = statePath;
        // An explicit state wins. Without a path, the state lives in memory only and Save writes
        // nothing.
        State = state ?? (statePath is null ? new UpdateTrustState() : UpdateTrustState.Load(statePath));
    }

    public static UpdateTrust FromBase64(IReadOnlyDictionary<string, string> keys,
        IEnumerable<string> offlineKeyIds, string? statePath = null) =>
        new(keys.ToDictionary(k => k.Key, k => Convert.FromBase64String(k.Value), StringComparer.Ordinal),
            new HashSet<string>(offlineKeyIds.Where(keys.ContainsKey), StringComparer.Ordinal), statePath);

    /// <summary>Key ids whose signature over <c>prefix + canonical manifest</c>
    /// verifies with a pinned key and which are not currently revoked on this
    /// machine.</summary>
    public List<string> ValidSigners(SignedManifest signed, string prefix)
    {
        // One algorithm, one canonical form -- an unknown value means the
        // document was not produced by a signer this build knows about.
        if (signed.Canonicalization is not null and not "jcs-rfc8785")
            return new List<string>();
        // The signature list when it has entries, otherwise the single signature.
        var entries = signed.Signatures is { Count: > 0 } all ? all : signed.Signature is { } one ? [one] : [];
        // The body is built at most once, and only when a signature reaches verification.
        byte[]? canonicalBody = null;
        var valid = new List<string>();
        foreach (var sig in entries)
        {
            // An ed25519 signature over some other message than the
            // agreed one proves nothing, even with a good key.
            if (sig is null || sig.KeyId is null || !string.Equals(sig.Algorithm, "ed25519", StringComparison.OrdinalIgnoreCase) ||
                (sig.SignedMessagePrefix is not null && sig.SignedMessagePrefix != prefix))
                continue;
            lock (_gate)
                if (State.RevokedKeyIds.Contains(sig.KeyId)) continue;
            // Ed25519 public keys are 32 bytes; other lengths are skipped rather than passed to
            // the key constructor.
            if (!_pinned.TryGetValue(sig.KeyId, out var pub) || pub.Length != 32)
                continue;
            byte[] data;
            try { data = Convert.FromBase64String(sig.Value ?? ""); }
            catch (FormatException) { continue; } // hand-edited value: reject the signature, not the update
            // Ed25519 signatures are 64 bytes.
            if (data.Length != 64)
                continue;
            canonicalBody ??= [.. System.Text.Encoding.UTF8.GetBytes(prefix), .. CanonicalJson.Canonicalize(signed.Manifest)];
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            verifier.BlockUpdate(canonicalBody, 0, canonicalBody.Length);
            // A key id counts once even if it signed several entries.
            if (verifier.VerifySignature(data) && !valid.Contains(sig.KeyId))
                valid.Add(sig.KeyId);
        }
        return valid;
    }

    /// <summary>Apply a signed revocation document: revoked builds and package
    /// hashes, and revoked key ids only when an offline key signed it. Returns
    /// null on success or a rejection reason (<c>stale</c>, <c>unsigned</c>,
    /// <c>wrong-document</c>).</summary>
    public string? ApplyRevocations(SignedManifest signed)
    {
        var signers = ValidSigners(signed, RevocationsPrefix);
        // Any valid unrevoked pinned key is enough for builds and hashes.
        if (signers.Count == 0) return "unsigned";
        RevocationDocument? doc;
        try { doc = JsonSerializer.Deserialize<RevocationDocument>(signed.Manifest, Json.Options); }
        catch (JsonException) { return "wrong-document"; }
        if (doc is null || doc.Product != SelfUpdater.Product || doc.SchemaVersion != 1)
            return "wrong-document";
        lock (_gate)
        {
            // An equal serial is applied again; only a strictly lower one is stale. Entries are
            // only ever added.
            if (doc.Serial < State.RevocationSerial) return "stale";
            foreach (var b in doc.RevokedBuilds ?? new()) State.RevokedBuilds.Add(b);
            // Lower-cased to match the lookup in AcceptUpdate.
            foreach (var s in doc.RevokedSha256 ?? new()) if (s is not null) State.RevokedSha256.Add(s.ToLowerInvariant());
            // Revoking keys needs at least one offline key among the valid signers.
            if (signers.Any(_offline.Contains))
                foreach (var k in doc.RevokedKeyIds ?? new()) if (k is not null) State.RevokedKeyIds.Add(k);
            State.RevocationSerial = doc.Serial;
            Save();
        }
        return null;
    }

    /// <summary>Refuse a build older than the highest successfully-updated
    /// build for that channel (rollback attack); on success advance the
    /// monotonic high-water mark for that channel.</summary>
    public string? AcceptUpdate(string channel, long build, string? packageSha256)
    {
        lock (_gate)
        {
            // An unknown channel gives a floor of 0.
            State.HighestBuild.TryGetValue(channel, out var floor);
            // Re-installing the current floor build is allowed.
            if (build < floor) return "rollback";
            // Builds of 0 or below are never checked against revoked builds.
            if (build > 0 && State.RevokedBuilds.Contains(build)) return "build-revoked";
            if (packageSha256 is not null && State.RevokedSha256.Contains(packageSha256.ToLowerInvariant()))
                return "package-revoked";
            // The floor only rises, and the state is written only when it changes.
            if (build != floor)
            {
                State.HighestBuild[channel] = build;
                Save();
            }
            return null;
        }
    }

    private void Save()
    {
        if (_statePath is null) return;
        try { State.Save(_statePath); }
        // Failing to persist the trust state is not worth failing an
        // update over.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostics.LauncherLog.Info("Update trust state not saved: " + e.GetType().Name);
        }
    }
}
