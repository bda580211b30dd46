using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelriVio.Launcher.Core.Shaders;

/// <summary>
/// Human-readable GPU name, for the GPU-name auto-preset rules.
/// </summary>
public static class GpuInfo
{
    /// <summary>
    /// The first result, null included, is kept for the process lifetime.
    /// </summary>
    private static string? _cached;
    private static bool _done;

    /// <summary>
    /// The adapter name, or null when it cannot be read.
    /// </summary>
    public static string? Detect()
    {
        if (_done) return _cached;
        try
        {
            // On any other OS the name stays null.
            if (OperatingSystem.IsMacOS())
                _cached = MacGpu(Run("/usr/sbin/system_profiler", "SPDisplaysDataType -json"));
            else if (OperatingSystem.IsWindows())
                _cached = WindowsGpu(Run("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"(Get-CimInstance Win32_VideoController).Name\""));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException or JsonException)
        {
            VelriVio.Launcher.Core.Diagnostics.LauncherLog.Info("GPU name not read: " + ex.GetType().Name);
        }
        // This is set even after a failure, so detection is never retried.
        _done = true;
        return _cached;
    }

    /// <c>system_profiler -json</c> → first GPU model.
    public static string? MacGpu(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("SPDisplaysDataType", out var gpus)) return null;
        // A non-array value throws InvalidOperationException, which Detect catches along with the
        // JsonException from a malformed document.
        foreach (var gpu in gpus.EnumerateArray())
            if (gpu.TryGetProperty("sppci_model", out var m) && m.GetString() is { Length: > 0 } name)
                return name;
        return null;
    }

    /// <summary>
    /// The adapter names line by line → the first one that does not start with "Microsoft"
    /// (such as the "Microsoft Basic Display Adapter" software fallback).
    /// </summary>
    public static string? WindowsGpu(string? lines)
    {
        if (lines is null) return null;
        // Trim also strips the carriage return from CRLF output, so "Microsoft Basic Display
        // Adapter\r\nX\r\n" gives "X".
        return lines.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0
                && !l.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase));
    }

    private static string? Run(string file, string args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        using var p = System.Diagnostics.Process.Start(psi);
        if (p is null) return null;
        // Both pipes are drained before the wait so a full pipe cannot block the child from exiting.
        var read = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(8000))
        {
            // Kill throws if the process exited after the 8-second wait gave up.
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return null;   // never stall the launch on a wedged driver query
        }
        return read.Result;
    }
}
