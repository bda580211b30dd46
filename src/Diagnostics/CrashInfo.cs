using System.Collections.Generic;

namespace VelriVio.Launcher.Core.Diagnostics;

/// <summary>
/// What is known about an abnormal game exit.
/// </summary>
/// <param name="Kind">One of: crash-report, jvm-crash, exit-code.</param>
/// <param name="ExitCode">The game's exit code.</param>
/// <param name="SourceFile">
/// The file the information came from; null when the game wrote no log and the information IS
/// the exit code.
/// </param>
/// <param name="RawText">The text of the report, decoded as UTF-8.</param>
/// <param name="Artifacts">
/// What was collected, in order - latest.log, crash-report, hs_err, an OS crash report.
/// Null off <see cref="CrashDetector.Collect"/>.
/// </param>
/// <param name="ShaderPack">The shader pack configured at the time, if any.</param>
public sealed record CrashInfo(
    string Kind, int? ExitCode, string? SourceFile, string RawText,
    IReadOnlyList<string>? Artifacts = null,
    string? ShaderPack = null);
