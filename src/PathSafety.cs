/*
 * Maps a manifest-relative path to an absolute path inside a base directory, or throws
 * UnsafePathException.
 */
namespace VelriVio.Launcher.Core;

public static class PathSafety
{
    /// <summary>Manifest paths are POSIX-relative; reject anything that could escape the base dir.</summary>
    public static string ResolveUnder(string baseDir, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new UnsafePathException("Empty path");
        // Rejects NUL characters, backslashes, absolute paths and drive-letter forms such as
        // "C:x".
        if (relativePath.Contains('\0') || relativePath.Contains('\\') || relativePath.StartsWith('/') || (relativePath.Length >= 2 && relativePath[1] == ':'))
            throw new UnsafePathException("Unsafe path: " + relativePath);
        foreach (var segment in relativePath.Split('/'))
        {
            // An empty segment catches inputs like "a//b" or a trailing slash such as "a/".
            if (segment.Length == 0 || segment == "." || segment == "..")
                throw new UnsafePathException("Unsafe path segment in: " + relativePath);
        }

        var baseFull = Path.GetFullPath(baseDir);
        var combined = Path.GetFullPath(Path.Combine(baseFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var baseWithSep = baseFull.EndsWith(Path.DirectorySeparatorChar) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        // The appended separator stops a sibling directory from passing as inside. For example,
        // "/data/base2/x" starts with "/data/base" but not with "/data/base/".
        if (!combined.StartsWith(baseWithSep, StringComparison.Ordinal))
            throw new UnsafePathException("Path escapes base dir: " + relativePath);
        return combined;
    }
}
