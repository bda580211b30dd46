/*
 * Checks codesign output for an exact TeamIdentifier line, tolerating CRLF line endings; prefixes
 * or substrings do not match.
 */
namespace VelriVio.Launcher.Core.Update;

public static class CodesignInfo
{
    public static bool HasTeamId(string output, string teamId)
    {
        var want = "TeamIdentifier=" + teamId;
        foreach (var raw in output.Split('\n'))
            if (raw.TrimEnd('\r') == want)
                return true;
        return false;
    }
}
