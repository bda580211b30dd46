using System.Diagnostics;
using VelriVio.Launcher.Core.Minecraft;

namespace VelriVio.Launcher.Core.Launch;

/// <summary>Starts Minecraft from a <see cref="LaunchCommand"/> and mirrors its output to a log file.</summary>
public static class GameLauncher
{
    /// <summary>Extra environment entries overlaid onto the inherited child environment (e.g. <c>UC_LAUNCH_AUTHORIZATION</c>).</summary>
    public static Process Start(LaunchCommand cmd, IReadOnlyDictionary<string, string>? env = null)
    {
        Directory.CreateDirectory(cmd.WorkingDirectory);
        var psi = new ProcessStartInfo(cmd.JavaPath)
        {
            WorkingDirectory = cmd.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so no quoting is needed.
        foreach (var a in cmd.Arguments) psi.ArgumentList.Add(a);
        if (env is not null) foreach (var (k, v) in env) psi.Environment[k] = v;
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var logPath = Path.Combine(cmd.WorkingDirectory, "launcher-game.log");
        var fsOptions = new FileStreamOptions
        {
            Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.Read,
        };
        // The log is owner read/write only. UnixCreateMode applies only when the file is created,
        // so an existing log keeps its permissions when truncated.
        if (!OperatingSystem.IsWindows())
            fsOptions.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        // AutoFlush plus FileShare.Read let the log be read while the game runs.
        var log = new StreamWriter(new FileStream(logPath, fsOptions)) { AutoFlush = true };
        var gate = new object();
        // Each stream ends with a null line. The log closes when both have ended, so the lines
        // the game printed last are written even when they arrive after Exited.
        int open = 2;
        void write(string? line)
        {
            // The gate serializes the stdout and stderr callbacks, which can run on different
            // threads, with the dispose.
            lock (gate)
            {
                if (line is null) { if (--open == 0) log.Dispose(); return; }
                try { log.WriteLine(line); }
                catch (ObjectDisposedException) { /* a failed start already closed the sink */ }
            }
        }
        proc.OutputDataReceived += (_, e) => write(e.Data);
        proc.ErrorDataReceived += (_, e) => write(e.Data);
        try { proc.Start(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException or IOException)
        {
            // Reported to the caller as a failure to start Java.
            lock (gate) log.Dispose();
            proc.Dispose();
            throw new JavaStartException("Java could not be started: " + ex.Message, cmd.JavaPath);
        }
        // Reading can begin only after Start. The redirected pipes must be drained so the child
        // does not block on a full buffer.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }
}
