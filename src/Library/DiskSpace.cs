using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using VelriVio.Launcher.Core.Diagnostics;
using VelriVio.Launcher.Core;

namespace VelriVio.Launcher.Core.Library;

public readonly record struct DiskBar(double VelriVio, double Other, double Free, long OtherBytes);

public static class DiskSpace
{
    private static string? _logged;

    public static VolumeSpace? Probe(string path)
    {
        var space = ProbeCore(path);
        var key = space is null ? "none" : space.Label + "|" + space.Source;
        // Logs only when the label or source differs from the last probe, so repeated probes of
        // one volume write one line. Two threads with different keys can each log.
        if (Interlocked.Exchange(ref _logged, key) != key)
            LauncherLog.Info(space is null
                ? "Disk space: not available for " + path
                : $"Disk space: {space.Label} free {space.FreeBytes} of {space.TotalBytes} bytes ({space.Source})");
        return space;
    }

    private static VolumeSpace? ProbeCore(string path)
    {
        string full;
        // If the path cannot be resolved, space is reported as unknown instead of throwing.
        try { full = Path.GetFullPath(ExistingAncestor(path)); }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return null; }
        // On macOS the POSIX drive free space counts space reclaimable on demand, so it can be far
        // below what Finder shows as available. Prefer Foundation's important-usage capacity (the
        // same figure Finder shows); Linux/Windows keep their POSIX space.
        if (OperatingSystem.IsMacOS())
        {
            var importantUsage = MacVolume.TryProbe(full);
            if (importantUsage != null) return importantUsage;
        }
        try
        {
            DriveInfo drive;
            if (OperatingSystem.IsWindows()) drive = new DriveInfo(Path.GetPathRoot(full) ?? full);
            else
            {
                var drives = DriveInfo.GetDrives();
                var mount = BestMount(full, drives.Select(d => d.Name), OperatingSystem.IsMacOS());
                // When no mount name matches, the root drive is used.
                drive = drives.FirstOrDefault(d => d.Name == mount) ?? new DriveInfo("/");
            }
            if (!drive.IsReady) return null;
            return new VolumeSpace(VolumeLabel(OperatingSystem.IsWindows(), drive.Name),
                drive.AvailableFreeSpace, drive.TotalSize, "driveinfo");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    // Walks up to the nearest existing directory so a mount-point scan lands on the volume that hosts
    // the (not-yet-created) path.
    private static string ExistingAncestor(string path)
    {
        var current = path;
        while (!Directory.Exists(current))
        {
            var parent = Path.GetDirectoryName(current);
            // Stops at the root or at a relative path with no parent. The result may still not
            // exist.
            if (parent is null || parent.Length == 0 || parent == current) break;
            current = parent;
        }
        return current;
    }

    public static string VolumeLabel(bool windows, string driveName)
    {
        if (string.IsNullOrWhiteSpace(driveName)) return windows ? "?" : "/";
        if (windows) return driveName.TrimEnd('\\', '/');
        // A lone "/" is kept as is, because trimming it would leave an empty label.
        var stripped = driveName.Length > 1 ? driveName.TrimEnd('/') : driveName;
        return stripped.Length == 0 ? "/" : stripped;
    }

    /// <summary>Longest mount that contains the path; comparison is case-insensitive on macOS, where
    /// <c>/System/Volumes/Data</c> hosts <c>/Users</c>.</summary>
    public static string? BestMount(string fullPath, IEnumerable<string> mounts, bool ignoreCase)
    {
        var best = (Mount: (string?)null, Length: 0);
        foreach (var raw in mounts)
        {
            if (string.IsNullOrEmpty(raw)) continue;
            var mount = raw.Length > 1 ? raw.TrimEnd('/') : raw;
            // Appending "/" keeps "/Volumes/Ext2" from matching the mount "/Volumes/Ext". The root
            // mount matches any absolute path.
            var inside = mount == "/"
                ? fullPath.StartsWith('/')
                : fullPath.Equals(mount, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    || fullPath.StartsWith(mount + "/", ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            if (!inside) continue;
            // Ties keep the first mount seen. With "/" and "/Volumes/Ext", the path
            // "/Volumes/Ext/games" resolves to "/Volumes/Ext".
            if (best.Mount is null || mount.Length > best.Length) best = (mount, mount.Length);
        }
        return best.Mount;
    }

    public static DiskBar Bar(long totalBytes, long freeBytes, long velriVioBytes)
    {
        // A zero or negative total gives an all-zero bar rather than dividing by zero.
        if (totalBytes <= 0) return new DiskBar(0, 0, 0, 0);
        var free = Math.Clamp(freeBytes, 0, totalBytes);
        var used = totalBytes - free;                          // velrivio + other
        var velriVio = Math.Clamp(velriVioBytes, 0, used);
        // Example: total 100, free 30, velriVio 80 gives used 70. velriVio is clamped to 70 and
        // other is 0, so the parts are 0.7, 0, 0.3.
        var other = used - velriVio;                       // free changed after velrivio measured: other absorbs the drift
        // Parts derived from one total, summing to 1.
        double total = totalBytes;
        // OtherBytes stays in bytes, while the first three values are fractions of the total.
        return new DiskBar(velriVio / total, other / total, free / total, other);
    }

    /// <summary>
    /// Low only when both figures are known and the need is positive. Unknown or negative free
    /// space, and a zero need, never count as low.
    /// </summary>
    public static bool IsLowSpace(long? freeBytes, long? neededBytes) =>
        freeBytes is >= 0 and var free && neededBytes is > 0 and var needed && free < needed;

    public static string Line(string line, string lineNoUc, string lineNoTotal,
        Func<long, string> size, string volume, long free, long? total, long? velriVioBytes)
    {
        // The no-total format still receives an empty string at index 1, so its placeholders keep
        // the same indices as the others.
        if (total is not { } full || full <= 0)
            return string.Format(lineNoTotal, size(free), "", volume);
        if (velriVioBytes is not { } velriVio)
            return string.Format(lineNoUc, size(free), size(full), volume);
        // Only the full format takes the game's bytes, as argument 3.
        return string.Format(line, size(free), size(full), volume, size(velriVio));
    }
}

// On macOS the POSIX volume free space counts space reclaimable on demand, so this reads the volume's
// important-usage capacity, the same figure Finder shows, through CoreFoundation. The key constants are
// looked up as exports, so a missing symbol degrades to the POSIX figure instead of throwing.
internal static class MacVolume
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int kCFNumberSInt64Type = 4;
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    [DllImport(CoreFoundation)] private static extern nint CFURLCreateFromFileSystemRepresentation(
        nint allocator, byte[] buffer, nint bufLen, [MarshalAs(UnmanagedType.U1)] bool isDirectory);
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool
        CFURLCopyResourcePropertyForKey(nint url, nint key, out nint value, nint error);
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool
        CFNumberGetValue(nint number, int type, out long value);
    [DllImport(CoreFoundation)] private static extern nuint CFGetTypeID(nint cf);
    [DllImport(CoreFoundation)] private static extern nuint CFNumberGetTypeID();
    [DllImport(CoreFoundation)] private static extern nuint CFStringGetTypeID();
    [DllImport(CoreFoundation)] private static extern nint CFStringGetLength(nint str);
    [DllImport(CoreFoundation)] private static extern nint CFStringGetMaximumSizeForEncoding(
        nint length, uint encoding);
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool
        CFStringGetCString(nint str, byte[] buffer, nint size, uint encoding);
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint cf);

    /// Null unless CoreFoundation loads, the URL resolves, the free capacity is present and the total
    /// capacity is present and positive; any miss falls back to DriveInfo.
    public static VolumeSpace? TryProbe(string fullPath)
    {
        try
        {
            // A missing CoreFoundation is a DllNotFoundException (an EntryPointNotFoundException on a
            // system that has the framework but a renamed symbol), both caught here.
            if (!NativeLibrary.TryLoad(CoreFoundation, out var lib)) return null;
            var bytes = System.Text.Encoding.UTF8.GetBytes(fullPath);
            var url = CFURLCreateFromFileSystemRepresentation(0, bytes, bytes.Length, true);
            if (url == 0) return null;
            try
            {
                var free = Number(url, Key(lib, "kCFURLVolumeAvailableCapacityForImportantUsageKey"));
                var total = Number(url, Key(lib, "kCFURLVolumeTotalCapacityKey"));
                if (free is not { } f || total is not { } t || t <= 0) return null;
                // The localized name is preferred, with the plain volume name as fallback. If both
                // are missing or blank, the label is "/".
                var name = Text(url, Key(lib, "kCFURLVolumeLocalizedNameKey"))
                    ?? Text(url, Key(lib, "kCFURLVolumeNameKey"));
                return new VolumeSpace(string.IsNullOrWhiteSpace(name) ? "/" : name, f, t, "macos-important-usage");
            }
            finally
            {
                // The URL comes from a Create call and is owned here, so it is released even when
                // reading a property throws.
                CFRelease(url);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
            or MarshalDirectiveException or BadImageFormatException)
        {
            return null;
        }
    }

    // CoreFoundation CFString key constants are extern CFStringRef variables; they are exported as
    // `CFStringRef`, so dereferencing the exported address yields the constant.
    private static nint Key(nint lib, string symbol)
    {
        // Returns 0 when the symbol is absent, and Number and Text treat 0 as a miss.
        return NativeLibrary.TryGetExport(lib, symbol, out var p) && p != 0
            ? Marshal.ReadIntPtr(p)
            : 0;
    }

    private static long? Number(nint url, nint key)
    {
        // A zero key means the symbol was not exported, so the lookup is skipped. A copied value
        // is owned and is released in the finally block.
        if (key == 0 || !CFURLCopyResourcePropertyForKey(url, key, out var value, 0) || value == 0) return null;
        try
        {
            // The type is checked first, so a property that is not a number yields null instead of
            // being read as one.
            return CFGetTypeID(value) == CFNumberGetTypeID() && CFNumberGetValue(value, kCFNumberSInt64Type, out var n)
                ? n : null;
        }
        finally
        {
            CFRelease(value);
        }
    }

    private static string? Text(nint url, nint key)
    {
        if (key == 0 || !CFURLCopyResourcePropertyForKey(url, key, out var value, 0) || value == 0) return null;
        try
        {
            if (CFGetTypeID(value) != CFStringGetTypeID()) return null;
            // The +1 leaves room for the terminating NUL. The maximum size can exceed the actual
            // encoded length.
            var size = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), kCFStringEncodingUTF8) + 1;
            var buffer = new byte[size];
            if (!CFStringGetCString(value, buffer, size, kCFStringEncodingUTF8)) return null;
            // Trims at the first NUL, because the buffer may be larger than the string.
            var nul = Array.IndexOf(buffer, (byte)0);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
        }
        finally
        {
            CFRelease(value);
        }
    }
}
