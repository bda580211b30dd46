using System.Runtime.InteropServices;
using VelriVio.Launcher.Core.Diagnostics;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>QA-only diagnostic profiles for reproducing intermittent native crashes in a
/// child-JVM Play. macOS-only and disabled by default: they trade speed for precise crash
/// reports, so they are turned on via <c>UC_DIAG</c> or a settings field.</summary>
public static class DiagProfile
{
	/// <summary>Env-variable name of the QA enable: <c>mac-heap</c> or <c>mac-gmalloc</c>.</summary>
	public const string EnvName = "UC_DIAG";

	/// <summary>The active profile: the <c>UC_DIAG</c> variable wins over the settings value;
	/// unknown names and non-macOS hosts yield <c>null</c> (off).</summary>
	public static string? Active(string? fromSettings)
	{
		// Off on every non-macOS host, whatever the variable or settings say.
		if (!OperatingSystem.IsMacOS()) return null;
		// Any value set in the variable, even an unknown one, hides the settings value; trimming
		// and lowercasing let " MAC-HEAP " match.
		var raw = (Environment.GetEnvironmentVariable(EnvName) ?? fromSettings)?.Trim().ToLowerInvariant();
		return raw is "mac-heap" or "mac-gmalloc" ? raw : null;
	}

	/// <summary>JVM arguments for the profile (empty list = off). macOS malloc guards cannot be
	/// switched on from inside the JVM - they are environment variables of the process - so
	/// they come in via <see cref="AddEnvironment"/>.</summary>
	public static IReadOnlyList<string> JvmArgs(string? profile) => profile switch
	{
		"mac-heap" => ["-Duc.mac.heapCheck=5", "-Duc.native.check=true"],

		// Route LWJGL memory through the system allocator and turn on LWJGL's debug allocator
		// in addition to the mac-heap checks.
		"mac-gmalloc" => ["-Dorg.lwjgl.system.allocator=system", "-Dorg.lwjgl.util.DebugAllocator=true",
			"-Duc.mac.heapCheck=5", "-Duc.native.check=true"],

		_ => [],
	};

	/// <summary>Adds the profile's process environment to a Play child process: the malloc
	/// guards, and for <c>mac-gmalloc</c> also libgmalloc.</summary>
	public static void AddEnvironment(string? profile, IDictionary<string, string> env)
	{
		// Any non-null profile turns on the guards below, so callers pass the result of Active;
		// only "mac-gmalloc" adds libgmalloc.
		if (profile is null) return;
		// These are read by the system allocator at process start, so they apply to the whole
		// child process.
		env["MallocScribble"] = "1";
		env["MallocGuardEdges"] = "1";
		env["MallocErrorAbort"] = "1";
		env["NSZombieEnabled"] = "YES";
		if (profile == "mac-gmalloc")
			env["DYLD_INSERT_LIBRARIES"] = "/usr/lib/libgmalloc.dylib";
		LauncherLog.Info($"Play: QA diagnostic profile {profile} (UI-312) — Malloc* guards" +
			$"{(profile == "mac-gmalloc" ? " + libgmalloc, LWJGL debug allocator" : "")}; game stdout/stderr in launcher-game.log");
	}
}
