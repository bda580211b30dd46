using System.Runtime.InteropServices;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Minecraft/OS ルール判定に使うプラットフォーム情報。
/// </summary>
public sealed record PlatformInfo(string Os, string Arch)
{
    /// <summary>現在の OS を返す。Minecraft の os.name に合わせて小文字・正規化する。</summary>
    public static PlatformInfo Current
    {
        // Any OS that is neither Windows nor macOS is reported as "linux", so linux rules also
        // apply to every other Unix-like system.
        get
        {
            var os = OperatingSystem.IsWindows() ? "windows"
                   : OperatingSystem.IsMacOS() ? "osx"
                   : "linux";
            // Uses the OS architecture rather than the process architecture, so an x64 process
            // emulated on Arm64 still reports "arm64". Unrecognised architectures fall back to
            // "x86_64".
            var arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x86_64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                _ => "x86_64"
            };
            return new PlatformInfo(os, arch);
        }
    }

    /// <summary>
    /// このプラットフォーム向け Mojang Java ランタイムプラットフォーム識別子
    /// （例: windows-x64、mac-os-arm64、linux）。
    /// <para>macOS は Apple Silicon のみ arm64 JRE、それ以外の macOS は mac-os。</para>
    /// </summary>
    public string JavaRuntimePlatform => (Os, Arch) switch
    {
        ("windows", "arm64") => "windows-arm64",
        ("windows", "x86") => "windows-x86",
        ("windows", _) => "windows-x64",
        ("osx", "arm64") => "mac-os-arm64",
        ("osx", _) => "mac-os",
        (_, "x86") => "linux-i386",
        _ => "linux"
    };

    /// <summary>クラスパス区切り文字（Windows は ';'、それ以外は ':'）。</summary>
    public string ClasspathSeparator => Os == "windows" ? ";" : ":";
}
