using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The legacy machine install on Windows: its registry entries in both views, its fixed folder
/// under Program Files (x86), and the receipt that marks a removal in progress.
/// </summary>
internal sealed class WindowsLegacyMachineMigrationRuntime : ILegacyMachineMigrationRuntime
{
    private const int MaximumReceiptBytes = 64 * 1024;
    private static readonly TimeSpan ProcessExitWait = TimeSpan.FromSeconds(10);
    private readonly string _programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    private readonly LegacyMachineRegistrationOperations _registrations;
    private readonly MachineStateFileStore _receipt = new(Path.Combine(InstallerHooks.StateDirectory, "legacy-migration.receipt"));

    public WindowsLegacyMachineMigrationRuntime()
    {
        _registrations = new LegacyMachineRegistrationOperations(
            new WindowsLegacyMachineRegistryStore(
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)),
            _programFilesX86);
    }

    public bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// The probe an unelevated start can make. Metadata it cannot trust or read reports
    /// Unsupported, so nothing is offered.
    /// </summary>
    public static LegacyMachineProbe ProbeInteractive()
    {
        try
        {
            return new WindowsLegacyMachineMigrationRuntime().Probe();
        }
        catch (Exception error) when (error is InvalidDataException or UnauthorizedAccessException or IOException or SecurityException)
        {
            InstallHookLog.Write("legacy machine probe failed: " + error.GetType().Name);
            return new LegacyMachineProbe(LegacyMachineProbeState.Unsupported, null, false);
        }
    }

    /// <summary>
    /// Removal starts only when the new machine install is configured, and holds the machine-change
    /// lock so no install or uninstall step runs at the same time.
    /// </summary>
    public IDisposable AcquireReadyInstallationLease()
    {
        if (!MachineInstallationState.IsConfigured(AppContext.BaseDirectory, requireServiceAcl: true))
        {
            throw new InvalidOperationException("The new machine installation is not ready.");
        }

        return InstallerHooks.AcquireMachineChangeLease();
    }

    /// <summary>
    /// No registration and no receipt is Absent; a receipt without registration is a recovery of
    /// the fixed layout; a registration is Supported only when the policy recognizes it.
    /// </summary>
    public LegacyMachineProbe Probe()
    {
        var registration = _registrations.Read();
        var receipt = ReadReceipt();
        if (registration is null)
        {
            return receipt is null
                ? new LegacyMachineProbe(LegacyMachineProbeState.Absent, null, false)
                : new LegacyMachineProbe(LegacyMachineProbeState.Supported, receipt, true);
        }

        var install = LegacyMachineMigrationPolicy.TryRecognize(registration, _programFilesX86);
        return install is null
            ? new LegacyMachineProbe(LegacyMachineProbeState.Unsupported, null, receipt is not null)
            : new LegacyMachineProbe(LegacyMachineProbeState.Supported, install, receipt is not null);
    }

    public void ValidateForRemoval(LegacyMachineInstall install, bool isRecovery)
    {
        if (install != LegacyMachineMigrationPolicy.GetFixedLayout(_programFilesX86))
        {
            throw new InvalidDataException("Only the fixed legacy layout can be removed.");
        }

        _registrations.Validate(install, allowMissing: isRecovery);
        RequireTrustedFolder(install.InstallDirectory);
    }

    /// <summary>A receipt for another install refuses, so two removals never mix.</summary>
    public void BeginOrResume(LegacyMachineInstall install)
    {
        var existing = ReadReceipt();
        if (existing is null)
        {
            _receipt.WriteNew(JsonSerializer.SerializeToUtf8Bytes(install));
        }
        else if (existing != install)
        {
            throw new InvalidDataException("A different legacy removal is already in progress.");
        }
    }

    /// <summary>Kills running copies of exactly the legacy application and waits for them to exit.</summary>
    public void StopOwnedProcesses(LegacyMachineInstall install)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(install.ApplicationPath)))
        {
            using (process)
            {
                string? path;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                    continue;
                }

                if (string.Equals(path, install.ApplicationPath, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(ProcessExitWait);
                }
            }
        }
    }

    /// <summary>
    /// The application and the uninstaller go first and the registry entries after them, the
    /// uninstall entry last, so an interrupted removal is still recognized on the next attempt. Any
    /// other file in the folder is kept, and the folder is removed only once empty.
    /// </summary>
    public void RemoveKnownArtifacts(LegacyMachineInstall install)
    {
        RequireTrustedFolder(install.InstallDirectory);
        File.Delete(install.ApplicationPath);
        File.Delete(install.UninstallerPath);
        _registrations.Remove(install);
        if (Directory.Exists(install.InstallDirectory)
            && !Directory.EnumerateFileSystemEntries(install.InstallDirectory).Any())
        {
            Directory.Delete(install.InstallDirectory);
        }
    }

    /// <summary>Complete only when no known artifact, registration or pending boot-time file operation remains.</summary>
    public bool IsRemovalComplete(LegacyMachineInstall install)
        => !File.Exists(install.ApplicationPath)
            && !File.Exists(install.UninstallerPath)
            && _registrations.IsAbsent()
            && !LegacyPendingFileOperations.HasPending(LegacyPendingFileOperations.CaptureRootAliases(install.InstallDirectory));

    public void Complete(LegacyMachineInstall install) => _receipt.DeleteIfPresent();

    /// <summary>A receipt must name exactly the fixed layout; anything else is refused as tampered.</summary>
    private LegacyMachineInstall? ReadReceipt()
    {
        var contents = _receipt.ReadIfPresent(MaximumReceiptBytes);
        if (contents is null)
        {
            return null;
        }

        LegacyMachineInstall? install;
        try
        {
            install = JsonSerializer.Deserialize<LegacyMachineInstall>(contents);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Legacy removal receipt is malformed.", error);
        }

        return install == LegacyMachineMigrationPolicy.GetFixedLayout(_programFilesX86)
            ? install
            : throw new InvalidDataException("Legacy removal receipt does not name the fixed legacy install.");
    }

    /// <summary>
    /// Files are deleted with administrator rights, so the folder must not be a link and must be
    /// owned by an account users cannot act as. A folder already gone needs no check.
    /// </summary>
    private static void RequireTrustedFolder(string directory)
    {
        var folder = new DirectoryInfo(directory);
        if (!folder.Exists)
        {
            return;
        }

        if ((folder.Attributes & FileAttributes.ReparsePoint) != 0
            || folder.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !MachineInstallAclPolicy.IsTrustedOwner(owner))
        {
            throw new UnauthorizedAccessException("Legacy install folder is a link or has an untrusted owner.");
        }
    }
}
