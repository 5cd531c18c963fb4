/*
 * Maps a command line to a machine-install command kind. A kind is chosen only when the list holds
 * exactly one argument that equals one of the switch constants; any other input gives null.
 * IsConfigureCommand is a yes/no check built on that same lookup.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AlvaTo.Student.UI.Install;

public static class MachineInstallCommandPolicy
{
    /// <summary>
    /// Matching against these switches is exact and case-sensitive, because the switch uses
    /// constant string patterns.
    /// </summary>
    public const string ConfigureArgument = "--alvato-complete-machine-install";
    public const string RollbackArgument = "--alvato-msi-install-rollback";
    public const string CommitArgument = "--alvato-msi-install-commit";
    public const string UninstallPrepareArgument = "--alvato-msi-uninstall-prepare";
    /// <summary>
    /// Each worker switch maps to its own kind, separate from the step of the same name without the
    /// worker suffix.
    /// </summary>
    public const string UninstallPrepareWorkerArgument = "--alvato-msi-uninstall-prepare-worker";
    public const string UninstallApplyArgument = "--alvato-msi-uninstall-apply";
    public const string UninstallApplyWorkerArgument = "--alvato-msi-uninstall-apply-worker";
    public const string UninstallRollbackArgument = "--alvato-msi-uninstall-rollback";
    public const string UninstallRollbackWorkerArgument = "--alvato-msi-uninstall-rollback-worker";
    public const string UninstallCommitArgument = "--alvato-msi-uninstall-commit";

    /// <summary>
    /// Returns false both when no command is recognised and when a different kind is recognised.
    /// </summary>
    public static bool IsConfigureCommand(IReadOnlyList<string> arguments)
        => TryGetCommand(arguments) == MachineInstallCommandKind.Configure;

    /// <summary>
    /// The count check comes first, so a matching switch followed by anything else gives null. For
    /// example, [CommitArgument, "x"] returns null, and so does an empty list.
    /// </summary>
    internal static MachineInstallCommandKind? TryGetCommand(IReadOnlyList<string> arguments)
        => arguments.Count != 1 ? null : arguments[0] switch
        {
            ConfigureArgument => MachineInstallCommandKind.Configure,
            RollbackArgument => MachineInstallCommandKind.Rollback,
            CommitArgument => MachineInstallCommandKind.Commit,
            UninstallPrepareArgument => MachineInstallCommandKind.UninstallPrepare,
            UninstallPrepareWorkerArgument => MachineInstallCommandKind.UninstallPrepareWorker,
            UninstallApplyArgument => MachineInstallCommandKind.UninstallApply,
            UninstallApplyWorkerArgument => MachineInstallCommandKind.UninstallApplyWorker,
            UninstallRollbackArgument => MachineInstallCommandKind.UninstallRollback,
            UninstallRollbackWorkerArgument => MachineInstallCommandKind.UninstallRollbackWorker,
            UninstallCommitArgument => MachineInstallCommandKind.UninstallCommit,
            _ => null,
        };
}
