/*
 * Decides whether a Minecraft rule list or a legacy native library applies to a given platform.
 * IsAllowed walks the rules in order and calls Matches for each, so the action of the last
 * matching rule wins. No match gives false, while a null or empty list gives true. Matches checks
 * OS name, architecture, a Windows-only version pattern and the feature flags.
 * NativeVariantMatches filters separately on the classifier part of a library name.
 */
using System.Text.RegularExpressions;

namespace VelriVio.Launcher.Core.Minecraft;

/// <summary>
/// Minecraft の OS ルール評価（os.name / os.arch / os.version 照合、1.13+ features）。
/// </summary>
/// <remarks>
/// ルールは「記述順に評価し、条件一致した最後のものを採用」。どれにも一致しなければ
/// 不許可。空の rules は常に許可。
/// </remarks>
public static class Rules
{
    /// <summary>
    /// rules 列を指定プラットフォームで評価して許可可否を返す。
    /// 空 / null の rules は「条件なし＝許可」。
    /// </summary>
    public static bool IsAllowed(IReadOnlyList<Rule>? rules, PlatformInfo platform, IReadOnlySet<string>? features = null)
    {
        if (rules is null || rules.Count == 0)
        {
            return true;
        }

        var allowed = false; // どれにも一致しなければ不許可（最後一致採用の初期値）
        foreach (var rule in rules)
        {
            if (!Matches(rule, platform, features))
            {
                continue;
            }

            // Later matches overwrite earlier ones, so with [allow with no condition, disallow
            // os=osx] the result is false on osx and true on windows.
            allowed = rule.Action == "allow";
        }

        return allowed;
    }

    /// <summary>1 つのルールの条件が現在のプラットフォーム（と features）に一致するか。</summary>
    private static bool Matches(Rule r, PlatformInfo p, IReadOnlySet<string>? features)
    {
        if (r.Os is { } os)
        {
            if (os.Name is not null && os.Name != p.Os)
            {
                return false;
            }

            if (os.Arch is not null && os.Arch != p.Arch)
            {
                return false;
            }

            // The version pattern is tested only when the target OS is windows, and it runs
            // against the current machine's OS version, not against a value in p.
            if (os.Version is not null && p.Os == "windows" &&
                !Regex.IsMatch(Environment.OSVersion.Version.ToString(), os.Version))
            {
                return false;
            }
        }

        // features（1.13+）: 宣言した各フラグが実際の状態と食い違えば条件不一致。
        if (r.Features is not null)
        {
            foreach (var (name, want) in r.Features)
            {
                // A flag that is absent counts as false, so a rule that wants a feature to be
                // false matches when features is null.
                var actual = features is not null && features.Contains(name);
                if (actual != want)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// 旧形式の natives-* ライブラリが現在 OS 用か（classifier 照合の簡易版）。
    /// </summary>
    public static bool NativeVariantMatches(string libraryName, PlatformInfo p)
    {
        // name が "...:jar:classifier" の形で natives-xxx を含むかを判定
        var parts = libraryName.Split(':');
        // Names with fewer than four parts, or with no natives- classifier, are not filtered and
        // pass.
        if (parts.Length < 4 || !parts[3].StartsWith("natives-"))
        {
            return true;
        }

        var classifier = parts[3];
        // For example, osx x86_64 accepts only natives-macos, and any Os not listed accepts every
        // classifier.
        return (p.Os, p.Arch) switch
        {
            ("windows", "x86_64") => classifier == "natives-windows",
            ("windows", "arm64") => classifier == "natives-windows-arm64",
            ("windows", "x86") => classifier == "natives-windows-x86",
            ("osx", "arm64") => classifier == "natives-macos-arm64",
            ("osx", _) => classifier == "natives-macos",
            ("linux", "arm64") => classifier == "natives-linux-arm64",
            ("linux", _) => classifier == "natives-linux",
            _ => true
        };
    }
}
