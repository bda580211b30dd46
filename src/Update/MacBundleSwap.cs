namespace VelriVio.Launcher.Core.Update;

/// <summary>Builders for the macOS self-update shell scripts: copy the staged bundle next to the installed one, verify codesign --strict, the TeamIdentifier and spctl --type execute, move the running bundle to .uc-old, move the new one in and relaunch it. The script rolls back to .uc-old when the new bundle never starts or stops before the launcher's success flag appears, writes the rollback note, relaunches the restored bundle and exits non-zero.</summary>
public static class MacBundleSwap
{
    /// <summary>
    /// The scripts spell these suffixes out literally, so changing a constant here does not change
    /// the script. Both must be edited together. The swap script clears all three leftovers before
    /// it copies. On a copy, verify or rename failure it deletes the new copy and moves .uc-old
    /// back only if the installed path is gone. It writes the step name to the failure note,
    /// relaunches and exits 1.
    /// </summary>
    public const string NewSuffix = ".uc-new";
    /// <summary>
    /// The success flag is deleted before the relaunch, so a stale flag cannot count as success.
    /// Exit 0 needs one of two things: the flag appears, or the app is still running when the watch
    /// ends. Otherwise the bundle is swapped back from .uc-old, the rollback note gets the running
    /// version, the restored app is reopened and the exit code is 2.
    /// </summary>
    public const string OldSuffix = ".uc-old";
    /// <summary>
    /// Holds the rejected bundle only while it is exchanged with .uc-old. The restore script uses
    /// it the same way and moves it back if that exchange fails.
    /// </summary>
    public const string BadSuffix = ".uc-bad";

    /// <summary>Swap script ($1 installed, $2 staged, $3 team, $4 ditto, $5 codesign, $6 spctl, $7 open, $8 delay s, $9 success-flag path, $10 rollback note path, $11 running version, $12 pgrep, $13 watch s, $14 appear s, $15 swap-failure note path ("" = none), $16 console-user uid for the asuser relaunch).</summary>
    public const string Script = """
                                 sleep "${8:-1}"
                                 inst="$1"; staged="$2"; team="$3"; ditto="$4"; codesign="$5"; spctl="$6"; open="$7"
                                 ok="$9"; note="${10}"; ver="${11}"; pgrep="${12}"; watch="${13:-120}"; appear="${14:-45}"; failnote="${15}"; asuser="${16}"
                                 new="$inst.uc-new"; old="$inst.uc-old"; bad="$inst.uc-bad"
                                 op() { if [ -n "$asuser" ]; then /bin/launchctl asuser "$asuser" /usr/bin/sudo -u "#$asuser" "$open" "$@"; else "$open" "$@"; fi; }
                                 rm -rf "$new" "$old" "$bad"
                                 fail() { rm -rf "$new"; if [ ! -e "$inst" ] && [ -e "$old" ]; then mv "$old" "$inst"; fi; if [ -n "$failnote" ]; then printf '%s' "$1" > "$failnote"; fi; op "$inst"; exit 1; }
                                 "$ditto" "$staged" "$new" || fail copy
                                 "$codesign" --verify --deep --strict "$new" || fail verify
                                 "$codesign" -dv --verbose=4 "$new" 2>&1 | grep -qx "TeamIdentifier=$team" || fail verify
                                 "$spctl" --assess --type execute "$new" || fail verify
                                 mv "$inst" "$old" || fail rename
                                 mv "$new" "$inst" || { rm -rf "$inst"; fail rename; }
                                 rm -f "$ok"
                                 op "$inst"
                                 running() { "$pgrep" -f "$inst/Contents/MacOS/" >/dev/null 2>&1; }
                                 started=0; i=0
                                 while [ "$i" -lt "$watch" ]; do
                                   if [ -e "$ok" ]; then rm -rf "$old"; exit 0; fi
                                   if running; then started=1
                                   elif [ "$started" = 1 ] || [ "$i" -ge "$appear" ]; then break
                                   fi
                                   sleep 1; i=$((i+1))
                                 done
                                 if [ -e "$ok" ]; then rm -rf "$old"; exit 0; fi
                                 if [ "$started" = 1 ] && running; then exit 0; fi
                                 mv "$inst" "$bad" && mv "$old" "$inst" && rm -rf "$bad"
                                 printf '%s' "$ver" > "$note"
                                 op "$inst"
                                 exit 2
                                 """;

    /// <summary>Restore script ($1 installed, $2 open, $3 rollback note path, $4 running version, $5 delay s); only works while a .uc-old copy is present.</summary>
    public const string RestoreScript = """
        sleep "${5:-1}"
        inst="$1"; open="$2"; note="$3"; ver="$4"; old="$inst.uc-old"; bad="$inst.uc-bad"
        [ -d "$old" ] || exit 1
        rm -rf "$bad"
        mv "$inst" "$bad" || exit 1
        mv "$old" "$inst" || { mv "$bad" "$inst"; exit 1; }
        rm -rf "$bad"
        printf '%s' "$ver" > "$note"
        "$open" "$inst"
        """;

    /// <summary>Shell arguments for the swap script with the default macOS tool paths and a 120 s watch / 45 s start window.</summary>
    public static IReadOnlyList<string> Arguments(string installed, string staged, string teamId, string healthOk, string rollbackNote, string version, int delaySeconds = 1, string swapFailedNote = "", string runAsUid = "") =>
        Arguments(installed, staged, teamId, "/usr/bin/ditto", "/usr/bin/codesign", "/usr/sbin/spctl", "/usr/bin/open", delaySeconds, healthOk, rollbackNote, version, "/usr/bin/pgrep", 120, 45, swapFailedNote, runAsUid);

    /// <summary>Full contract with absolute tool paths, the watch windows (watchSeconds/appearSeconds) and the optional swap-failure note.</summary>
    public static IReadOnlyList<string> Arguments(string installed, string staged, string teamId, string ditto, string codesign, string spctl, string open, int delaySeconds, string healthOk, string rollbackNote, string version, string pgrep, int watchSeconds, int appearSeconds, string swapFailedNote = "", string runAsUid = "") =>
        ["-c", Script, "uc-update", installed, staged, teamId, ditto, codesign, spctl, open, delaySeconds.ToString(), healthOk, rollbackNote, version, pgrep, watchSeconds.ToString(), appearSeconds.ToString(), swapFailedNote, runAsUid];

    /// <summary>Copy and rename failures are filesystem steps; verify failures are not.</summary>
    public static bool IsPermissionStep(string failedStep) => failedStep is "copy" or "rename";

    /// <summary>Shell arguments for the restore script.</summary>
    public static IReadOnlyList<string> RestoreArguments(string installed, string rollbackNote, string version, string open = "/usr/bin/open", int delaySeconds = 1) =>
        ["-c", RestoreScript, "uc-restore", installed, open, rollbackNote, version, delaySeconds.ToString()];
}
