using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Reads, writes and verifies the extended service control manager settings: description, SID type,
/// required privileges, preshutdown timeout, triggers, preferred node and launch protection, plus
/// the load-order group and tag from the service key.
/// </summary>
internal static class WindowsServiceScmConfigurationRuntime
{
    /// <summary>
    /// The trailing backslash lets the service name be appended directly.
    /// </summary>
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";
    /// <summary>
    /// Info levels for the service config-2 calls; each level fixes the layout of the buffer that
    /// is read or written with it.
    /// </summary>
    private const uint DescriptionLevel = 1;
    private const uint SidInfoLevel = 5;
    private const uint RequiredPrivilegesLevel = 6;
    private const uint PreshutdownLevel = 7;
    private const uint TriggerLevel = 8;
    private const uint PreferredNodeLevel = 9;
    private const uint LaunchProtectedLevel = 12;

    public static MachineServiceScmConfigurationState Query(string serviceName)
    {
        // The group and tag come from the service key rather than the service manager, so a
        // missing key fails before any handle is opened.
        using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + serviceName, writable: false)
            ?? throw new InvalidOperationException($"Service '{serviceName}' registry key is missing.");
        using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.ServiceQueryConfig);
        return new(
            key.GetValue("Group") as string,
            key.GetValue("Tag") is int tag ? unchecked((uint)tag) : 0,
            service.QueryConfig2(DescriptionLevel, buffer => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer))),
            service.QueryConfig2(SidInfoLevel, ReadUInt32),
            service.QueryConfig2(RequiredPrivilegesLevel, buffer => ReadMultiString(Marshal.ReadIntPtr(buffer))),
            service.QueryConfig2(PreshutdownLevel, ReadUInt32),
            service.QueryConfig2(TriggerLevel, ReadTriggers),
            QueryPreferredNode(service),
            service.QueryConfig2(LaunchProtectedLevel, ReadUInt32));
    }

    /// <summary>
    /// Writes what the service control manager can take back. The load-order group, tag and launch
    /// protection are never restored here, since the rollback policy refuses any value but the
    /// defaults; an empty privilege list and an absent preferred node are left to the registry tree
    /// restore that follows, and Verify checks the result.
    /// </summary>
    public static void Restore(string serviceName, MachineServiceScmConfigurationState configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.ServiceChangeConfig);
        // Null is written as an empty string, so a description is always written.
        WriteString(service, DescriptionLevel, configuration.Description ?? string.Empty);
        service.ChangeConfig2(SidInfoLevel, configuration.ServiceSidType);
        if (configuration.RequiredPrivileges.Count > 0)
        {
            // Each name ends in a null, and the final terminator added on copy ends the list.
            // ["A","B"] becomes "A\0B\0\0".
            WriteString(service, RequiredPrivilegesLevel, string.Join('\0', configuration.RequiredPrivileges) + "\0");
        }

        service.ChangeConfig2(PreshutdownLevel, configuration.PreshutdownTimeoutMilliseconds);
        // Triggers are always written, even when the list is empty, so triggers added since the
        // snapshot are removed.
        WriteTriggers(service, configuration.Triggers);
        if (configuration.PreferredNode is ushort node)
        {
            // A Delete flag of 0 sets the preference instead of removing it.
            service.ChangeConfig2(PreferredNodeLevel, new PreferredNodeInfo(node, 0));
        }
    }

    /// <summary>
    /// Throws when the service no longer reports exactly the expected settings.
    /// </summary>
    public static void Verify(string serviceName, MachineServiceScmConfigurationState expected)
    {
        var actual = Query(serviceName);
        // Both records are compared as JSON because their lists would otherwise compare by
        // reference. List order therefore has to match too.
        if (!string.Equals(JsonSerializer.Serialize(actual), JsonSerializer.Serialize(expected), StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Service '{serviceName}' SCM configuration did not retain rollback state.");
        }
    }

    /// <summary>
    /// The bits are reinterpreted, so a value above int.MaxValue survives.
    /// </summary>
    private static uint ReadUInt32(nint buffer) => unchecked((uint)Marshal.ReadInt32(buffer));

    private static IReadOnlyList<string> ReadMultiString(nint text)
    {
        var values = new List<string>();
        // Stops at the empty string that ends the list. A zero pointer gives an empty list.
        while (text != 0 && Marshal.PtrToStringUni(text) is { Length: > 0 } value)
        {
            values.Add(value);
            // Skips the name and its terminator; a 5-character name advances 12 bytes.
            text += (value.Length + 1) * sizeof(char);
        }

        return values;
    }

    private static IReadOnlyList<MachineServiceTriggerState> ReadTriggers(nint buffer)
    {
        // Every trigger, subtype and data item is copied into managed arrays, so no native pointer
        // is kept past this call.
        var info = Marshal.PtrToStructure<ServiceTriggerInfo>(buffer);
        var triggerSize = Marshal.SizeOf<ServiceTrigger>();
        var itemSize = Marshal.SizeOf<ServiceTriggerDataItem>();
        var triggers = new MachineServiceTriggerState[info.Count];
        for (var index = 0; index < triggers.Length; index++)
        {
            var trigger = Marshal.PtrToStructure<ServiceTrigger>(info.Triggers + (index * triggerSize));
            var items = new MachineServiceTriggerDataItemState[trigger.DataItemCount];
            for (var item = 0; item < items.Length; item++)
            {
                var data = Marshal.PtrToStructure<ServiceTriggerDataItem>(trigger.DataItems + (item * itemSize));
                var bytes = new byte[data.Size];
                Marshal.Copy(data.Data, bytes, 0, bytes.Length);
                items[item] = new(data.DataType, bytes);
            }

            triggers[index] = new(
                trigger.Type,
                trigger.Action,
                trigger.SubType == 0 ? Guid.Empty : Marshal.PtrToStructure<Guid>(trigger.SubType),
                items);
        }

        return triggers;
    }

    /// <summary>
    /// A service without a preference, or a system that does not support one, reports null.
    /// </summary>
    private static ushort? QueryPreferredNode(WindowsServiceHandle service)
    {
        // 1168, 87 and 50 are the Win32 not-found, invalid-parameter and not-supported codes. Each
        // is reported as no preference rather than a failure.
        try
        {
            return service.QueryConfig2(PreferredNodeLevel, buffer =>
            {
                var info = Marshal.PtrToStructure<PreferredNodeInfo>(buffer);
                // A set Delete flag means there is no preference.
                return info.Delete != 0 ? (ushort?)null : info.Node;
            });
        }
        catch (Win32Exception error) when (error.NativeErrorCode is 1168 or 87 or 50)
        {
            return null;
        }
    }

    private static void WriteString(WindowsServiceHandle service, uint level, string value)
    {
        // The copy is freed in the finally block whether or not the write throws.
        var text = Marshal.StringToHGlobalUni(value);
        try
        {
            service.ChangeConfig2(level, new PointerInfo(text));
        }
        finally
        {
            Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>
    /// An empty list is written as zero triggers, which deletes every trigger of the service.
    /// </summary>
    private static void WriteTriggers(WindowsServiceHandle service, IReadOnlyList<MachineServiceTriggerState> triggers)
    {
        var allocations = new List<nint>();
        // Every block is recorded, so the finally block frees all of them even if a later
        // allocation or the write throws.
        nint Allocate(int size)
        {
            // Never asks for zero bytes, so an empty data item still gets its own block.
            var memory = Marshal.AllocHGlobal(Math.Max(1, size));
            allocations.Add(memory);
            return memory;
        }

        try
        {
            var triggerSize = Marshal.SizeOf<ServiceTrigger>();
            var itemSize = Marshal.SizeOf<ServiceTriggerDataItem>();
            // No triggers means a zero list pointer with a count of 0.
            var nativeTriggers = triggers.Count == 0 ? 0 : Allocate(triggerSize * triggers.Count);
            for (var index = 0; index < triggers.Count; index++)
            {
                var trigger = triggers[index];
                // A subtype block is written for every trigger, including Guid.Empty.
                var subType = Allocate(Marshal.SizeOf<Guid>());
                Marshal.StructureToPtr(trigger.SubType, subType, false);
                var items = trigger.DataItems.Count == 0 ? 0 : Allocate(itemSize * trigger.DataItems.Count);
                for (var item = 0; item < trigger.DataItems.Count; item++)
                {
                    var data = trigger.DataItems[item];
                    var bytes = Allocate(data.Data.Length);
                    Marshal.Copy(data.Data, 0, bytes, data.Data.Length);
                    // The target memory is fresh, so nothing old needs freeing before the
                    // structure is written.
                    Marshal.StructureToPtr(
                        new ServiceTriggerDataItem(data.DataType, (uint)data.Data.Length, bytes),
                        items + (item * itemSize),
                        false);
                }

                Marshal.StructureToPtr(
                    new ServiceTrigger(trigger.TriggerType, trigger.Action, subType, (uint)trigger.DataItems.Count, items),
                    nativeTriggers + (index * triggerSize),
                    false);
            }

            service.ChangeConfig2(TriggerLevel, new ServiceTriggerInfo((uint)triggers.Count, nativeTriggers, 0));
        }
        finally
        {
            // Freed only after the write returns, because the native list points into these blocks
            // until then.
            allocations.ForEach(Marshal.FreeHGlobal);
        }
    }

    /// <summary>
    /// These layouts must match the native structures field for field. Pointer fields are nint so
    /// the sizes are right on 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PointerInfo(nint Value);

    /// <summary>
    /// Delete is a one-byte BOOLEAN, not a four-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PreferredNodeInfo(ushort Node, byte Delete);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ServiceTriggerInfo(uint Count, nint Triggers, nint Reserved);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ServiceTrigger(uint Type, uint Action, nint SubType, uint DataItemCount, nint DataItems);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct ServiceTriggerDataItem(uint DataType, uint Size, nint Data);
}
