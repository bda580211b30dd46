using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelriVio.Launcher.Core.Update;

/// <summary>The Qt launcher's update and relocation behaviour.</summary>
public static class SelfApplyPolicy
{
    /// <summary>Both platforms retry a failed stage up to this many times before stopping and
    /// pointing the user at a manual install. The Qt launcher only ever retried on Windows, so a
    /// Mac whose stage kept failing asked "install now?" forever and reported failure as success —
    /// that loop is the second half of the Sequoia incident.</summary>
    public const int MaxStageAttempts = 3;

    /// <summary>Whether an offer is worth downloading in the background. Kind-agnostic: every
    /// install kind is offered. Restricting this to Windows is the first half of the Sequoia
    /// incident — a Mac user who closed the "install now?" prompt was never asked again, so the
    /// update was staged but never applied.</summary>
    public static bool ShouldStage(bool installedBuild) => installedBuild;

    /// <summary>Classifies the bundle the running process is under. The probe result the launcher
    /// already computed at startup is reused rather than re-asked, because writability on macOS
    /// depends on the process's effective uid and can only be answered by an actual probe.</summary>
    public static MacInstallKind ClassifyMac(string bundlePath, bool parentWritable,
        bool readOnlyFileSystem, string home, bool accessDenied = false)
    {
        // Separators are normalised and every prefix test is ordinal, so a path given with
        // backslashes still matches the "/Volumes/" and Downloads prefixes.
        var p = bundlePath.Replace('\\', '/');
        // Checked first, so a translocated bundle is reported as Translocated whatever the
        // read-only and writability flags say.
        if (p.Contains("/AppTranslocation/", StringComparison.Ordinal)) return MacInstallKind.Translocated;
        if (readOnlyFileSystem) return MacInstallKind.ReadOnlyVolume;
        // This must come before the general unwritable check below, which would otherwise report
        // the same case as ReadOnlyVolume. Only a typed denial from the probe sets accessDenied.
        if (!parentWritable && accessDenied && p.StartsWith("/Volumes/", StringComparison.Ordinal))
            return MacInstallKind.VolumeAccessDenied;
        // Without a typed denial, an unwritable parent under /Volumes/ counts as a read-only
        // volume; anywhere else it is ParentNotWritable.
        if (!parentWritable)
            return p.StartsWith("/Volumes/", StringComparison.Ordinal)
                ? MacInstallKind.ReadOnlyVolume : MacInstallKind.ParentNotWritable;
        // This is only reached with a writable parent, so Downloads is a suggestion rather than a
        // required move. TrimEnd lets "/Users/a" and "/Users/a/" both give "/Users/a/Downloads/".
        // An empty or null home skips the check.
        if (!string.IsNullOrEmpty(home) && p.StartsWith(home.TrimEnd('/') + "/Downloads/", StringComparison.Ordinal))
            return MacInstallKind.Downloads;
        return MacInstallKind.Writable;
    }

    /// <summary>
    /// Downloads, VolumeAccessDenied and Writable are absent here, so none of them forces the move
    /// banner or the move-first route.
    /// </summary>
    public static bool MustMove(MacInstallKind kind) => kind is MacInstallKind.Translocated
        or MacInstallKind.ReadOnlyVolume or MacInstallKind.ParentNotWritable;

    /// <summary>Whether the "Move to Applications" action should be offered at all. Kind alone
    /// decides this — the directory being read-only is not relevant: the parent Applications
    /// folder may be read-only for a non-admin account while the launcher itself may be writable
    /// and movable. Derived from ClassifyMac + MustMove, never a separate probe.</summary>
    public static bool OffersMove(MacInstallKind kind) => MustMove(kind) || kind == MacInstallKind.Downloads;

    /// <summary>The Mac route, from the kind and whether the unprivileged swap already failed this
    /// session. A read-only/translocated/unwritable-parent install never gets the unprivileged
    /// attempt at all: it starts moving, and an installer kind gets one explained admin attempt
    /// whose failure is reported on its own (Sequoia showed exactly that the attempt's error is
    /// the thing worth reading).</summary>
    public static ApplyRoute MacRoute(MacInstallKind kind, bool unprivilegedSwapFailed) => kind switch
    {
        // root-owned admin reinstall — the only way out without admin rights
        MacInstallKind.ParentNotWritable => ApplyRoute.AdminDialog,
        MacInstallKind.Translocated or MacInstallKind.ReadOnlyVolume => ApplyRoute.MoveFirst,
        _ => unprivilegedSwapFailed ? ApplyRoute.AdminOnFailure : ApplyRoute.Unprivileged,
    };

    /// <summary>
    /// A non-installed build never self-applies. An unwritable install directory can be elevated
    /// only on Windows; elsewhere the route is NotPossible.
    /// </summary>
    public static ApplyRoute PortableRoute(bool installedBuild, bool installDirWritable, bool isWindows)
    {
        if (!installedBuild) return ApplyRoute.NotPossible;
        if (installDirWritable) return ApplyRoute.Unprivileged;
        return isWindows ? ApplyRoute.Elevate : ApplyRoute.NotPossible;
    }

    /// <summary>The single banner decision the settings page renders.
    /// Moving outranks "ready": a staged update in a read-only folder will fail on Apply, so
    /// "Actualización descargada" was the wrong and premature message.</summary>
    public static UpdateBanner SelectBanner(bool hasOffer, bool staged, bool installedBuild,
        int failedStageAttempts, MacInstallKind? location, bool adminDeclined, bool rolledBack,
        bool locationPending = false)
    {
        // a refused admin attempt outranks everything: move-first sits underneath as the
        // suggestion, and ready must not apply once the permission route has been declined
        if (adminDeclined && staged) return UpdateBanner.AdminDeclined;
        // This is checked before Ready and Manual, so a must-move location hides a staged update
        // behind the move banner.
        if (location is { } loc && MustMove(loc)) return UpdateBanner.MoveRequired;
        // location still pending: the main loop has not reported the kind yet, but that
        // must not hide the update from the user
        if (locationPending && location is null) return UpdateBanner.VolumePending;
        // Ready is checked before MoveSuggested, so a staged update in Downloads still shows
        // Ready.
        if (staged) return UpdateBanner.Ready;
        // Downloads and nothing staged: stage first and move once (ready + Downloads info),
        // never make the user move before the update even exists
        if (location == MacInstallKind.Downloads) return UpdateBanner.MoveSuggested;
        // Manual appears when an offer exists and this build cannot self-apply, or once stage
        // failures reach the cap. For example, 3 failures with MaxStageAttempts 3 gives Manual.
        if (hasOffer && (!installedBuild || failedStageAttempts >= MaxStageAttempts))
            return UpdateBanner.Manual;
        // RolledBack only shows when no other banner applies.
        return rolledBack ? UpdateBanner.RolledBack : UpdateBanner.None;
    }

    /// <summary>POSIX single-quoted form of <paramref name="s"/>: inside single quotes only the
    /// quote itself needs escaping, and the only safe spelling is close-quote + escaped quote +
    /// reopen. This is the helper the `with prompt` bug was missing — the AppleScript text form
    /// gets an AppleScriptEscape; anything that lands inside a do-shell-script payload gets this.</summary>
    public static string ShellQuote(string s) => "'" + s.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>Escapes <paramref name="s"/> for an AppleScript string literal: backslash, the
    /// double quote, and the control whitespace, so a prompt or command can never close the
    /// literal early.</summary>
    public static string AppleScriptEscape(string s)
    {
        // The 16 extra characters are headroom for escapes; the builder still grows if more are
        // needed.
        var b = new StringBuilder(s.Length + 16);
        foreach (var c in s)
        {
            // Control characters other than \n, \r and \t pass through unchanged.
            switch (c)
            {
                case '\\': b.Append("\\\\"); break;
                case '"': b.Append("\\\""); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default: b.Append(c); break;
            }
        }
        return b.ToString();
    }

    /// <summary>The shell line the launcher hands back to its parent (the `sh -c` that runs as
    /// root during the admin attempt): every argument single-quoted — the exe path may contain
    /// spaces or quotes and this line is about to run elevated, so interpolation would be an
    /// injection into an admin context — with the stdio detach the parent was waiting on, so
    /// the admin `sh` returns immediately and the app-level shell (bash or zsh, whichever the
    /// script itself names) is what keeps reading the installer.</summary>
    public static string DetachedShellCommand(string executable, IEnumerable<string> args) =>
        string.Join(' ', new[] { executable }.Concat(args).Select(ShellQuote)) + " </dev/null >/dev/null 2>&1 &";

    /// <summary>Wraps a shell payload in an AppleScript `do shell script … with administrator
    /// privileges` that carries the prompt the user actually sees. The prompt text has to travel
    /// as its own quoted field — the bug was that it lived inside the shell payload, where
    /// bash/zsh treat `'…'` as just more code and never show it.</summary>
    public static string AdminAppleScript(string shellCommand, string prompt) =>
        $"do shell script \"{AppleScriptEscape(shellCommand)}\" with administrator privileges with prompt \"{AppleScriptEscape(prompt)}\"";

    /// <summary>True only for a dialog the user dismissed (osascript exit -128): nothing failed,
    /// there is nothing to retry, and the settings page must stop offering the same dialog.</summary>
    public static bool IsUserCancel(int exitCode, string output) =>
        exitCode != 0 && output.Contains("-128", StringComparison.Ordinal);

    /// <summary>A read-only volume is permanent for this session: failure kind, not POSIX errno.
    /// The macOS 15 hardened runtime can deny a write on a read-only volume with EPERM
    /// ("Operation not permitted (os error 1)") rather than EROFS, so the ERROR TEXT is the
    /// honest signal here — resolving a volume kauth denies never helps (the Qt build's own
    /// scenario). True for EROFS and for any report of os error 30/Read-only file system.</summary>
    public static bool IsReadOnlyFileSystem(Exception ex) => ex is IOException
        && (ex.HResult == 30 || ex.Message.Contains("Read-only file system", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="dir"/> accepts the staged payload: creates a unique
    /// probe file, renames it, and removes it. On failure <paramref name="error"/> carries the
    /// exception type, HResult and message — the 0x800700D5 "Acceso denegado durante el aplazamiento"
    /// report was exactly the text that failure type actually means, and the probe used to
    /// collapse all of it to "locked and managed" (the logger additionally missed System.IO
    /// errors entirely). <paramref name="readOnlyFileSystem"/> is set when the failure is EROFS
    /// or the documented os error 30 (see IsReadOnlyFileSystem).</summary>
    public static bool ProbeWritable(string dir, out string error, out bool readOnlyFileSystem)
        => ProbeWritable(dir, out error, out readOnlyFileSystem, out _);

    /// <summary>Full probe. `accessDenied` is set on an UnauthorizedAccessException
    /// and ONLY then — guessing from a volume prefix was wrong.
    /// The real denial comes back as the typed exception; everything else stays plain.</summary>
    public static bool ProbeWritable(string dir, out string error, out bool readOnlyFileSystem, out bool accessDenied)
    {
        // Every out parameter is assigned before the try, so each return path, including the
        // missing-folder one, leaves them defined.
        error = null;
        readOnlyFileSystem = false;
        accessDenied = false;
        // The process id in the name stops two launcher processes probing the same folder from
        // colliding on one file.
        var probe = Path.Combine(dir, $".uc-write-probe-{Environment.ProcessId}");
        var probeRenamed = probe + "-r";
        try
        {
            // A missing folder returns without setting readOnlyFileSystem or accessDenied, so it
            // classifies as a plain unwritable parent.
            if (!Directory.Exists(dir)) { error = "Folder does not exist: " + dir; return false; }
            File.WriteAllText(probe, "");
            // The rename is exercised as well as the create, so a folder that permits writes but
            // not renames fails the probe. overwrite tolerates a leftover file from an earlier
            // probe with the same pid.
            File.Move(probe, probeRenamed, overwrite: true);
            File.Delete(probeRenamed);
            return true;
        }
        catch (Exception e)
        {
            readOnlyFileSystem = IsReadOnlyFileSystem(e);
            accessDenied = e is UnauthorizedAccessException;
            // HResult is printed in lowercase hex; for example, an access denial reads
            // "(0x80070005)".
            error = $"{e.GetType().Name} (0x{e.HResult:x}) writing to {dir}: {e.Message}";
            // Cleanup failures are swallowed so the original write error stays the one reported.
            try { if (File.Exists(probe)) File.Delete(probe); if (File.Exists(probeRenamed)) File.Delete(probeRenamed); } catch { }
            return false;
        }
    }
}

/// <summary>Where a macOS bundle sits, as <see cref="SelfApplyPolicy.ClassifyMac"/> sees it.</summary>
public enum MacInstallKind { Writable, Downloads, Translocated, ReadOnlyVolume, ParentNotWritable, VolumeAccessDenied }

/// <summary>How a staged update gets written into the install folder.</summary>
public enum ApplyRoute { Unprivileged, AdminOnFailure, AdminDialog, MoveFirst, Elevate, NotPossible }

/// <summary>The one update banner the settings page shows.</summary>
public enum UpdateBanner { None, Ready, Manual, MoveRequired, MoveSuggested, VolumePending, AdminDeclined, RolledBack }
