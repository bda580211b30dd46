using System;
using System.Collections.Generic;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// The launch, flattened for crash reporting: the game directory, when it started, what was
/// launched, and the values that must not end up in a report.
/// </summary>
/// <param name="Secrets">Values to redact from a report.</param>
/// <param name="Names">Names to redact from a report.</param>
/// <param name="StartedAt">When the game was started.</param>
public sealed record LaunchSession(
    string GameDirectory, DateTimeOffset StartedAt,
    string ServerId, string BuildId, string MinecraftVersion, string Loader, string LoaderVersion,
    IReadOnlyList<string> Secrets, IReadOnlyList<string> Names);
