/*
 * Produces the netsh arguments for three inbound allow rules, one per AlvaTo executable under an
 * install directory. CreateInstallRules joins the directory with each fixed relative executable
 * path and hands both to CreateRule. CreateRule pairs an add argument list with a name-only delete
 * list in one record. RuleNames repeats the same three names in the same order but needs no
 * directory.
 */
using System.IO;

namespace AlvaTo.Student.UI;

/// <summary>
/// 安裝防火牆規則的純策略層：規則名稱清單，以及每條規則新增與刪除時
/// 傳給 netsh 的參數。
/// </summary>
internal static class InstallerFirewallRules {
    public const string StudentUiRuleName = "AlvaTo Student UI LAN";
    public const string StudentServiceRuleName = "AlvaTo Student Service LAN";
    public const string ScreenShareWorkerRuleName = "AlvaTo Student ScreenShare Worker LAN";

    public static IReadOnlyList<string> RuleNames { get; } = new[] {
        StudentUiRuleName,
        StudentServiceRuleName,
        ScreenShareWorkerRuleName,
    };

    /// <summary>
    /// 依安裝目錄建立三條入站允許規則（Student.UI、Service、ScreenShare.Worker），
    /// 皆套用 Domain|Private|Public 設定檔，且只允許 localsubnet 的遠端位址。
    /// </summary>
    public static IReadOnlyList<InstallerFirewallRule> CreateInstallRules(string installDir) {
        // A null, empty or whitespace directory throws here, before any program path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(installDir);

        return new[] {
            CreateRule(StudentUiRuleName, Path.Combine(installDir, "AlvaTo.Student.UI.exe")),
            CreateRule(StudentServiceRuleName, Path.Combine(installDir, "AlvaTo.Service.exe")),
            CreateRule(ScreenShareWorkerRuleName, Path.Combine(installDir, "Worker", "AlvaTo.ScreenShare.Worker.exe")),
        };
    }

    /// <summary>
    /// For installDir C:\AlvaTo the worker rule gets
    /// program=C:\AlvaTo\Worker\AlvaTo.ScreenShare.Worker.exe. The delete list keys on the name
    /// alone, so it does not depend on the program path.
    /// </summary>
    private static InstallerFirewallRule CreateRule(string name, string programPath) =>
        new(
            name,
            programPath,
            new[] {
                "advfirewall",
                "firewall",
                "add",
                "rule",
                $"name={name}",
                "dir=in",
                "action=allow",
                $"program={programPath}",
                "enable=yes",
                "profile=domain,private,public",
                "remoteip=localsubnet",
                "protocol=any",
            },
            new[] {
                "advfirewall",
                "firewall",
                "delete",
                "rule",
                $"name={name}",
            });
}

internal sealed record InstallerFirewallRule(string Name, string ProgramPath, IReadOnlyList<string> AddArguments, IReadOnlyList<string> DeleteArguments);
