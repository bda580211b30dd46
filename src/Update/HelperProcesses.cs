namespace VelriVio.Launcher.Core.Update;

/// <summary>Which job the update helper was started for.</summary>
public enum HelperMode { Apply, Rollback }

/// <summary>How the update helper ended: its log line and its exit code.</summary>
public enum HelperOutcome { Healthy, StillStarting, NotApplied, RolledBack, RollbackFailed }

/// <summary>
/// The processes the update helper waits for and starts. The launcher hands in the OS
/// implementation; it is a seam so the handover runs without real launcher processes.
/// </summary>
public interface IHelperProcesses
{
    /// <summary>Waits for process <paramref name="pid"/> to end; false when it is still running after the timeout.</summary>
    bool WaitForExit(int pid, TimeSpan timeout);

    /// <summary>Starts the launcher executable and returns a handle to watch it.</summary>
    IWatchedProcess Start(string exe, IReadOnlyList<string> args, string workingDirectory);
}

/// <summary>A process the helper started.</summary>
public interface IWatchedProcess
{
    bool HasExited { get; }

    /// <summary>The exit code once it has exited, else null.</summary>
    int? ExitCode { get; }
}
