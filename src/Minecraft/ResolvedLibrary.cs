namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// 解決済みライブラリ {name, path, artifact, native, extract exclude}。
/// <see cref="Path"/> はクラスパス用の
/// libraries ディレクトリ相対パス（例: com/google/code/gson/gson/2.10.1/gson-2.10.1.jar）。
/// </summary>
/// <param name="Name">Maven 識別子（例: org.lwjgl:lwjgl:3.3.3）。</param>
/// <param name="Path">libraries ディレクトリ相対パス。</param>
/// <param name="Artifact">ダウンロード対象。</param>
/// <param name="IsNative">natives ライブラリか。</param>
/// <param name="ExtractExclude">抽出時に除外するパス（META-INF 等）。</param>
public sealed record ResolvedLibrary(
    string Name,
    string Path,
    Artifact Artifact,
    bool IsNative,
    List<string> ExtractExclude);
