/*
 * Immutable records hold a launch request for a server, build and game account, and the
 * authorization issued for it.
 */
using System;

namespace VelriVio.Launcher.Core.Backend;

public sealed record LaunchAuthorizationRequest(
    string ServerId,
    string BuildId,
    string GameAccountId);

public sealed record LaunchAuthorization(
    string Token,
    string Audience,
    string Subject,
    string ServerId,
    string BuildId,
    DateTimeOffset ExpiresAt,
    string Nonce,
    string KeyId,
    bool AccountOwnershipVerified);
