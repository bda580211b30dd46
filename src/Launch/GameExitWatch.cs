using System.Diagnostics;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>
/// <see cref="Process.Exited"/> delivery for the launcher's game process that also covers a
/// game that exited before the handler was attached.
/// </summary>
public static class GameExitWatch
{
    /// <summary>
    /// Calls <paramref name="onExit"/> exactly once when the process exits — also when it is
    /// already gone. The exit code is null when the process object became unusable (it still
    /// counts as exited).
    /// </summary>
    /// <remarks>
    /// <c>Process.Exited</c> does not fire for an already-exited process; a race between
    /// <c>HasExited</c> and the handler is closed by the <see cref="Interlocked.Exchange(ref int, int)"/> guard.
    /// </remarks>
    public static void Watch(Process proc, Action<int?> onExit)
    {
        ArgumentNullException.ThrowIfNull(proc);
        ArgumentNullException.ThrowIfNull(onExit);
        int handled = 0;
        void Once()
        {
            // Exchange returns the previous value, so every call after the first sees 1 and
            // returns.
            if (Interlocked.Exchange(ref handled, 1) == 1) return;
            int? code;
            // ExitCode throws InvalidOperationException when the process object is unusable; this
            // reports null.
            try { code = proc.ExitCode; }
            catch (InvalidOperationException) { code = null; }
            onExit(code);
        }
        proc.EnableRaisingEvents = true;
        // The handler is attached before HasExited is read. An exit between the two steps is seen
        // by at least one of them, and the guard passes only the first call.
        proc.Exited += (_, _) => Once();
        bool exited;
        try { exited = proc.HasExited; }
        catch (InvalidOperationException) { exited = true; }   // unusable handle: the exit event may never arrive
        if (exited) Once();
    }
}
