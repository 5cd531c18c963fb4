using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Captures a service's basic configuration from its registry key and writes one back through the
/// service control manager.
/// </summary>
internal static class WindowsServiceRollbackConfigurationRuntime
{
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";
    private const uint FailureActionsLevel = 2;
    private const uint DelayedAutoStartLevel = 3;
    private const uint FailureActionsFlagLevel = 4;
    /// <summary>SERVICE_FAILURE_ACTIONS as stored in the registry: five 32-bit fields, then the actions.</summary>
    private const int FailureActionsHeaderBytes = 20;

    /// <summary>
    /// Reads the values the service control manager keeps under the service key. The raw
    /// DelayedAutostart, FailureActions and FailureActionsOnNonCrashFailures values are kept next to
    /// the parsed ones, null where a value is absent.
    /// </summary>
    public static MachineServiceRollbackConfiguration Query(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + serviceName, writable: false)
            ?? throw new InvalidOperationException($"Service '{serviceName}' registry key is missing.");
        // A value that is absent or not a DWORD reads as null, and null reads as false below.
        var delayedAutoStart = key.GetValue("DelayedAutostart") as int?;
        var failureActions = key.GetValue("FailureActions") as byte[];
        var nonCrashFailures = key.GetValue("FailureActionsOnNonCrashFailures") as int?;
        return new(
            ReadDword(key, "Type"),
            ReadDword(key, "Start"),
            ReadDword(key, "ErrorControl"),
            delayedAutoStart == 1,
            key.GetValue("ObjectName") as string,
            key.GetValue("DisplayName", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? serviceName,
            key.GetValue("DependOnService") as string[] ?? [],
            ParseFailureActions(
                failureActions,
                key.GetValue("RebootMessage") as string,
                key.GetValue("FailureCommand") as string),
            nonCrashFailures == 1,
            new MachineServiceRollbackRegistryState(delayedAutoStart, failureActions, nonCrashFailures));
    }

    public static void Restore(string serviceName, MachineServiceRollbackConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.ServiceChangeConfig);
        Apply(service, configuration, binaryPath: null);
    }

    /// <summary>
    /// Writes the basic configuration, delayed auto-start, failure actions and the non-crash flag. A
    /// null binary path leaves the registered image path unchanged.
    /// </summary>
    internal static void Apply(
        WindowsServiceHandle service,
        MachineServiceRollbackConfiguration configuration,
        string? binaryPath)
    {
        // An empty string clears the dependencies; the marshaller adds the final terminator of the
        // double-NUL list.
        var dependencies = configuration.Dependencies.Count == 0
            ? string.Empty
            : string.Join('\0', configuration.Dependencies) + "\0";
        if (!ChangeServiceConfig(
                service,
                configuration.ServiceType,
                configuration.StartType,
                configuration.ErrorControl,
                binaryPath,
                null,
                0,
                dependencies,
                configuration.StartName,
                null,
                configuration.DisplayName))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to restore the service configuration.");
        }

        // The three writes below each throw on failure, leaving the earlier ones applied.
        service.ChangeConfig2(DelayedAutoStartLevel, new BooleanInfo(configuration.DelayedAutoStart));
        WriteFailureActions(service, configuration.FailureActions);
        service.ChangeConfig2(FailureActionsFlagLevel, new BooleanInfo(configuration.FailureActionsOnNonCrashFailures));
    }

    private static uint ReadDword(RegistryKey key, string name)
        => key.GetValue(name) is int value
            ? unchecked((uint)value)
            : throw new InvalidDataException($"Service registry value '{name}' is missing.");

    private static MachineServiceFailureActions ParseFailureActions(byte[]? raw, string? rebootMessage, string? command)
    {
        if (raw is null)
        {
            return new(0, rebootMessage, command, []);
        }

        if (raw.Length < FailureActionsHeaderBytes)
        {
            throw new InvalidDataException("Service failure actions are truncated.");
        }

        // The action count sits at offset 12, after the reset period and the reboot message and
        // command fields. Two actions need 20 + 2 × 8 = 36 bytes.
        var count = BitConverter.ToUInt32(raw, 12);
        // Capping the count at 16 stops a corrupt value from sizing a huge array.
        if (count > 16 || raw.Length < FailureActionsHeaderBytes + (count * 8))
        {
            throw new InvalidDataException("Service failure actions are malformed.");
        }

        var actions = new MachineServiceFailureAction[count];
        for (var index = 0; index < count; index++)
        {
            var offset = FailureActionsHeaderBytes + (index * 8);
            actions[index] = new(
                (MachineServiceFailureActionType)BitConverter.ToUInt32(raw, offset),
                BitConverter.ToUInt32(raw, offset + 4));
        }

        // The reboot message and command come from their own registry values, not from the pointer
        // fields in the blob.
        return new(BitConverter.ToUInt32(raw, 0), rebootMessage, command, actions);
    }

    /// <summary>
    /// An empty string deletes the reboot message or command, and an action array is always passed,
    /// because a null array would leave the previous actions in place.
    /// </summary>
    private static void WriteFailureActions(WindowsServiceHandle service, MachineServiceFailureActions failureActions)
    {
        var actionSize = Marshal.SizeOf<ServiceAction>();
        // At least one slot is allocated so a valid pointer is passed even with no actions.
        var actions = Marshal.AllocHGlobal(actionSize * Math.Max(1, failureActions.Actions.Count));
        var rebootMessage = Marshal.StringToHGlobalUni(failureActions.RebootMessage ?? string.Empty);
        var command = Marshal.StringToHGlobalUni(failureActions.Command ?? string.Empty);
        try
        {
            for (var index = 0; index < failureActions.Actions.Count; index++)
            {
                var action = failureActions.Actions[index];
                Marshal.StructureToPtr(
                    new ServiceAction((uint)action.Type, action.DelayMilliseconds),
                    actions + (index * actionSize),
                    false);
            }

            // The strings and the action array must stay allocated until this call returns. They
            // are freed only in the finally block.
            service.ChangeConfig2(
                FailureActionsLevel,
                new ServiceFailureActions(
                    failureActions.ResetPeriodSeconds,
                    rebootMessage,
                    command,
                    (uint)failureActions.Actions.Count,
                    actions));
        }
        finally
        {
            Marshal.FreeHGlobal(command);
            Marshal.FreeHGlobal(rebootMessage);
            Marshal.FreeHGlobal(actions);
        }
    }

    /// <summary>
    /// Inside a marshalled structure, bool becomes a 4-byte BOOL, matching the delayed auto-start
    /// and failure-actions-flag structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct BooleanInfo(bool Value);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ServiceAction(uint Type, uint Delay);

    /// <summary>
    /// Field order matches SERVICE_FAILURE_ACTIONS. Sequential layout pads before each pointer on
    /// 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ServiceFailureActions(
        uint ResetPeriod,
        nint RebootMessage,
        nint Command,
        uint ActionCount,
        nint Actions);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW", SetLastError = true)]
    private static extern bool ChangeServiceConfig(
        WindowsServiceHandle service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);
}
