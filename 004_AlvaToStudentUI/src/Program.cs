/*
 * Entry point that first lets the migration and machine-install coordinators handle command-line
 * service commands, exiting with their code if they do. Otherwise it runs Velopack's startup
 * hooks. For an installed, non-portable copy it ensures machine configuration, then runs legacy
 * migration before WPF starts. In a non-interactive session the process exits without starting
 * WPF.
 */
using System;
using System.Diagnostics;
using System.Windows;
using AlvaTo.Student.UI;
using AlvaTo.Student.UI.Bootstrap;
using AlvaTo.Student.UI.Install;
using Velopack;
using Velopack.Locators;

namespace AlvaTo.Student.UI;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The legacy coordinator is asked first; the install coordinator is consulted only when it
        // returns null.
        var serviceExitCode = LegacyMachineMigrationCoordinator.TryHandleCommand(args)
            ?? MachineInstallCoordinator.TryHandleCommand(args);
        if (serviceExitCode.HasValue)
        {
            Environment.ExitCode = serviceExitCode.Value;
            return;
        }
        // Auto-apply is off, so a pending update is not applied during this startup.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnAfterInstallFastCallback(_ => MachineInstallCoordinator.ConfigureInlineFromInstallHook())
            .OnBeforeUninstallFastCallback(_ => InstallerHooks.RemoveServices())
            .Run();

        var locator = VelopackLocator.Current;
        // Decided from the session id of the current process.
        var interactive = InteractiveSessionPolicy.ShouldLaunchWpf(Process.GetCurrentProcess().SessionId);
        // Portable or not-installed runs skip machine configuration and migration and go straight
        // to the interactive check.
        if (locator.CurrentlyInstalledVersion is not null && !locator.IsPortable)
        {
            // On failure the user gets a dialog if interactive; otherwise the failure is only
            // written to the install hook log. Either way the process exits.
            if (!MachineInstallCoordinator.EnsureConfigured())
            {
                if (interactive)
                {
                    MessageBox.Show(
                        "syrivel 시스템 서비스 설치를 완료하지 못했습니다. 관리자 권한 요청을 승인한 뒤 다시 실행해 주세요.",
                        "syrivel 설치",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else
                {
                    InstallHookLog.Write("session0 machine configure 실패 — WPF 없이 종료");
                }
                return;
            }
            if (!interactive)
            {
                InstallHookLog.Write("session0 machine configure 완료 — WPF 없이 종료");
                return;
            }

            LegacyMachineMigrationInteraction.Run(
                new WpfLegacyMachineMigrationInteraction(
                    InstallerHooks.TryRemoveLegacyStudentApp,
                    WindowsLegacyMachineUserCleanup.TryRun));
        }
        if (!interactive)
        {
            InstallHookLog.Write("session0 실행 — WPF 없이 종료");
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
