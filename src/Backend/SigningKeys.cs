/*
 * Records describe signing keys by id, algorithm, role and status, and a response collects them in
 * a list.
 */
using System.Collections.Generic;

namespace VelriVio.Launcher.Core.Backend;

public sealed record KeyInfo(
    string KeyId,
    string Algorithm,
    string Role,
    string PublicKey,
    string SignedMessagePrefix,
    string Status);

public sealed record KeysResponse(
    List<KeyInfo> Keys);
