/*
 * Snapshots a Windows service's registry key tree and chosen machine environment variables as raw
 * names, value kinds, bytes and security descriptors, and writes them back for rollback. Capture
 * walks the tree depth-first from the service key under a fixed Services root. Each path component
 * is opened without following links, and capture rejects links, keys with class metadata, and
 * trees past the depth or key-count limits. Restore turns a snapshot into a three-phase plan,
 * flushes the key between phases, then recaptures and compares the whole tree. Environment restore
 * checks every variable before writing any, flushes, re-reads each one, then broadcasts a change.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Stateless helpers; every registry handle is opened, used and disposed within one call.
/// </summary>
internal static class WindowsRegistrySnapshotRuntime
{
    /// <summary>
    /// Path under HKEY_LOCAL_MACHINE that is opened as the fixed root, and is refused if it is
    /// itself a link.
    /// </summary>
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// Key under HKEY_LOCAL_MACHINE holding machine-wide environment variables, read and written
    /// through RegistryKey rather than the link-checked path.
    /// </summary>
    private const string EnvironmentPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    /// <summary>
    /// Win32 results checked after advapi32 calls; the file-not-found code is also thrown by hand
    /// when a probed key turns out to be missing.
    /// </summary>
    private const int ErrorSuccess = 0;
    private const int ErrorFileNotFound = 2;
    private const int ErrorMoreData = 234;
    /// <summary>
    /// Option flags for RegCreateKeyEx and RegOpenKeyEx; the open-link flag makes a call open a
    /// link key itself instead of its target, so links can be detected.
    /// </summary>
    private const uint RegOptionBackupRestore = 0x00000004;
    private const uint RegOptionOpenLink = 0x00000008;
    /// <summary>
    /// Value type carried by a link key's SymbolicLinkValue, compared in IsRegistrySymbolicLink.
    /// </summary>
    private const uint RegLink = 6;
    /// <summary>
    /// Disposition RegCreateKeyEx reports when the call created the key rather than opening an
    /// existing one.
    /// </summary>
    private const uint RegCreatedNewKey = 0x00000001;
    /// <summary>
    /// Per-value read cap: 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    private const int MaximumValueBytes = 1024 * 1024;
    /// <summary>
    /// The service key sits at depth 0, so captured keys may nest at most 16 levels below it.
    /// </summary>
    private const int MaximumTreeDepth = 16;
    /// <summary>
    /// Capture throws when it reaches another key after 128 are already collected.
    /// </summary>
    private const int MaximumTreeKeys = 128;
    /// <summary>
    /// Combined with ReadKey on capture opens so that GetAccessControl can read every descriptor
    /// section.
    /// </summary>
    private const RegistryRights RegistryAccessSystemSecurity = (RegistryRights)0x01000000;

    /// <summary>
    /// Called with a null buffer to learn only the size and type, then again with a buffer of that
    /// size.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(
        SafeRegistryHandle key,
        string valueName,
        nint reserved,
        out uint type,
        byte[]? data,
        ref uint dataSize
    );

    /// <summary>
    /// Writes the exact kind and bytes, so a restored value matches its snapshot byte for byte.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(
        SafeRegistryHandle key,
        string valueName,
        uint reserved,
        uint type,
        byte[] data,
        uint dataSize
    );

    /// <summary>
    /// Used for every restore-side open, including keys that must already exist; the disposition
    /// tells whether the key was created.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(
        SafeRegistryHandle key,
        string subKey,
        uint reserved,
        string? keyClass,
        uint options,
        int desiredAccess,
        nint securityAttributes,
        out SafeRegistryHandle result,
        out uint disposition
    );

    /// <summary>
    /// Used for capture-side opens, which never create keys.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(
        SafeRegistryHandle key,
        string subKey,
        uint options,
        int desiredAccess,
        out SafeRegistryHandle result
    );

    /// <summary>
    /// Only the class name and its length are requested; every other out pointer is passed as 0.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(
        SafeRegistryHandle key,
        [Out] char[]? keyClass,
        ref uint keyClassLength,
        nint reserved,
        nint subKeyCount,
        nint maximumSubKeyLength,
        nint maximumClassLength,
        nint valueCount,
        nint maximumValueNameLength,
        nint maximumValueLength,
        nint securityDescriptorLength,
        nint lastWriteTime
    );

    /// <summary>
    /// Writes the key's pending changes to disk before returning; a nonzero result becomes a
    /// Win32Exception.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern int RegFlushKey(SafeRegistryHandle key);

    /// <summary>
    /// Deletes the key behind an open handle and returns an NTSTATUS. Since handles here are opened
    /// with the open-link option, a link is deleted itself rather than its target.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtDeleteKey(SafeRegistryHandle key);

    /// <summary>
    /// Turns an NTSTATUS from NtDeleteKey into a Win32 error code for Win32Exception.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern uint RtlNtStatusToDosError(uint status);

    /// <summary>
    /// Produces a pre-order list whose first entry is the service key itself with relative path "".
    /// </summary>
    public static MachineRegistryTreeState CaptureServiceTree(string serviceName)
    {
        // The privilege scope stays held until the capture returns.
        using var privilege = WindowsSecurityPrivilege.Acquire();
        ValidateName(serviceName, nameof(serviceName));
        var keys = new List<MachineRegistryKeyState>();
        CaptureKey(serviceName, string.Empty, 0, keys, useRestoreAccess: false);
        return new MachineRegistryTreeState(keys);
    }

    /// <summary>
    /// The tree's own key set defines the target. Keys and values missing from it are removed,
    /// missing ones are recreated, and the result is re-read and checked.
    /// </summary>
    public static void RestoreServiceTree(string serviceName, MachineRegistryTreeState tree)
    {
        using var privilege = WindowsSecurityPrivilege.Acquire();
        ValidateName(serviceName, nameof(serviceName));
        ArgumentNullException.ThrowIfNull(tree);
        // Builds and validates the plan before any write, so a malformed snapshot fails with the
        // registry untouched.
        var plan = CreateServiceTreeRestorePlan(tree);
        // Compared without regard to case because registry key names are case-insensitive.
        var expectedPaths = tree.Keys
            .Select(state => state.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        ServiceTreeRestorePhase? currentPhase = null;

        foreach (var operation in plan)
        {
            // Flushes once at each phase boundary, for example after the last set operation and
            // before the first prune, so one phase is on disk before the next starts.
            if (currentPhase is not null && currentPhase != operation.Phase)
                FlushServiceRegistryForRestore(serviceName, currentPhase.Value);
            currentPhase = operation.Phase;

            var key = operation.Key;
            switch (operation.Phase)
            {
                case ServiceTreeRestorePhase.SetExpectedValuesAndFlush:
                    // Keys deleted since capture are recreated here. Parents already exist because
                    // this phase runs shallowest-first.
                    using (var destination = OpenServiceKeyForRestore(serviceName, key.RelativePath, createIfMissing: true))
                        foreach (var value in key.Values)
                            SetRawValue(destination, value);
                    break;

                case ServiceTreeRestorePhase.PruneUnexpectedStateAndFlush:
                    using (var destination = OpenServiceKeyForRestore(serviceName, key.RelativePath, createIfMissing: false))
                    {
                        // Values named in the snapshot were just written in the previous phase, so
                        // only names outside it are deleted.
                        var expectedValues = key.Values
                            .Select(value => value.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        foreach (var valueName in destination.GetValueNames())
                            if (!expectedValues.Contains(valueName))
                                destination.DeleteValue(valueName, throwOnMissingValue: false);

                        // Child paths are built the same way CaptureKey builds them, for example
                        // "Parameters" under "" or "Parameters\Sub" under "Parameters". A child
                        // outside the snapshot is removed with its whole subtree.
                        foreach (var existingChild in destination.GetSubKeyNames())
                        {
                            var childPath = key.RelativePath.Length == 0
                                ? existingChild
                                : key.RelativePath + "\\" + existingChild;
                            if (!expectedPaths.Contains(childPath))
                                DeleteServiceSubtreeForRestore(serviceName, childPath);
                        }
                    }
                    break;

                // Runs last, deepest keys first, so descriptors change only after all value and
                // subkey writes.
                case ServiceTreeRestorePhase.ApplySecurityDescriptor:
                    using (var destination = OpenServiceKeyForRestore(serviceName, key.RelativePath, createIfMissing: false))
                    {
                        var security = new RegistrySecurity();
                        // A null descriptor throws instead of applying an empty one.
                        security.SetSecurityDescriptorSddlForm(
                            key.SecurityDescriptorSddl
                                ?? throw new InvalidDataException("Service registry key security descriptor is missing."),
                            AccessControlSections.All
                        );
                        destination.SetAccessControl(security);
                    }
                    break;

                default:
                    throw new InvalidOperationException(
                        $"Unsupported service registry restore phase '{operation.Phase}'."
                    );
            }
        }
        // Flushes the final phase, which the loop's boundary check never reaches.
        if (currentPhase is not null)
            FlushServiceRegistryForRestore(serviceName, currentPhase.Value);
        // Re-reads through the restore-side opens and compares paths, descriptors and every value;
        // any difference throws.
        var restored = CaptureServiceTreeForRestore(serviceName);
        if (!TreesEqual(tree, restored))
            throw new InvalidOperationException("Service '" + serviceName + "' registry tree did not retain rollback state.");
    }

    /// <summary>
    /// Restore-side open where every component, including the last, must not be a link.
    /// </summary>
    private static RegistryKey OpenServiceKeyForRestore(
        string serviceName,
        string relativePath,
        bool createIfMissing) =>
        OpenServiceKeyForRestore(serviceName, relativePath, createIfMissing, false);

    /// <summary>
    /// Used only for deletion. The last component may be a link so that the link itself can be
    /// removed.
    /// </summary>
    private static RegistryKey OpenServiceKeyForRestoreAllowingFinalLink(
        string serviceName,
        string relativePath) =>
        OpenServiceKeyForRestore(serviceName, relativePath, createIfMissing: false, allowFinalSymbolicLink: true);

    /// <summary>
    /// Walks down from the Services root one component at a time, each child handle replacing its
    /// parent. For example, service "Svc" with path "Parameters\Sub" gives components Svc,
    /// Parameters and Sub, so three opens follow the root.
    /// </summary>
    private static RegistryKey OpenServiceKeyForRestore(
        string serviceName,
        string relativePath,
        bool createIfMissing,
        bool allowFinalSymbolicLink)
    {
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
        using var rootHandle = localMachine.Handle;
        // From here the current handle is owned by this method until RegistryKey takes it over.
        var handle = OpenFixedServicesRoot(rootHandle, forRestore: true);
        try
        {
            var components = new[] { serviceName }
                .Concat(relativePath.Length == 0 ? Array.Empty<string>() : relativePath.Split('\\'))
                .ToArray();
            for (var index = 0; index < components.Length; index++)
            {
                var childHandle = OpenRegistryChildForRestoreNoFollow(
                    handle,
                    components[index],
                    createIfMissing,
                    allowSymbolicLink: allowFinalSymbolicLink && index == components.Length - 1
                );
                // The parent is closed only after its child opened, so at most one intermediate
                // handle is live at a time.
                handle.Dispose();
                handle = childHandle;
            }
            // RegistryKey takes ownership of the handle. The catch covers only failures before
            // this point, so the handle is never disposed twice.
            return RegistryKey.FromHandle(handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }

    }

    /// <summary>
    /// Same component walk as the restore-side open, but read-only and never creating a key.
    /// </summary>
    private static RegistryKey OpenServiceKeyForCapture(string serviceName, string relativePath)
    {
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
        using var rootHandle = localMachine.Handle;
        var handle = OpenFixedServicesRoot(rootHandle, forRestore: false);
        try
        {
            var components = new[] { serviceName }
                .Concat(relativePath.Length == 0 ? Array.Empty<string>() : relativePath.Split('\\'));
            foreach (var component in components)
            {
                var childHandle = OpenRegistryChildForCaptureNoFollow(handle, component);
                handle.Dispose();
                handle = childHandle;
            }
            return RegistryKey.FromHandle(handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The root is opened with the open-link option, so a link at the Services path is opened
    /// itself and then rejected. Write access is added only for restore.
    /// </summary>
    private static SafeRegistryHandle OpenFixedServicesRoot(SafeRegistryHandle localMachine, bool forRestore)
    {
        var access = RegistryAccessSystemSecurity | RegistryRights.ReadKey;
        if (forRestore)
            access |= RegistryRights.WriteKey;
        var result = RegOpenKeyEx(
            localMachine,
            ServicesPath,
            RegOptionOpenLink,
            (int)access,
            out var handle
        );
        // On failure the out handle may still be set, so it is disposed before throwing.
        if (result != ErrorSuccess)
        {
            handle?.Dispose();
            throw new Win32Exception(result, "Unable to open the fixed Windows services registry root.");
        }
        // A successful call leaves the handle non-null, which the null-forgiving operators rely
        // on.
        if (IsRegistrySymbolicLink(handle!))
        {
            handle!.Dispose();
            throw new InvalidDataException("The fixed Windows services registry root is a symbolic link.");
        }
        return handle!;
    }

    /// <summary>
    /// Opens one component read-only with the open-link option, and refuses the key if it is a
    /// link.
    /// </summary>
    private static SafeRegistryHandle OpenRegistryChildForCaptureNoFollow(
        SafeRegistryHandle parent,
        string subKey)
    {
        var result = RegOpenKeyEx(
            parent,
            subKey,
            RegOptionOpenLink,
            (int)(RegistryAccessSystemSecurity | RegistryRights.ReadKey),
            out var handle
        );
        if (result != ErrorSuccess)
        {
            handle?.Dispose();
            throw new Win32Exception(
                result,
                "Unable to capture service registry key '" + subKey + "' without following links."
            );
        }
        if (IsRegistrySymbolicLink(handle!))
        {
            handle!.Dispose();
            throw new InvalidDataException("Service registry key '" + subKey + "' is a symbolic link.");
        }
        return handle!;
    }

    /// <summary>
    /// RegCreateKeyEx is used even to open an existing key, with the backup-restore option and no
    /// explicit access mask.
    /// </summary>
    private static SafeRegistryHandle OpenRegistryChildForRestoreNoFollow(
        SafeRegistryHandle parent,
        string subKey,
        bool createIfMissing,
        bool allowSymbolicLink)
    {
        const uint restoreOptions = RegOptionBackupRestore | RegOptionOpenLink;
        var result = RegCreateKeyEx(
            parent,
            subKey,
            0,
            null,
            restoreOptions,
            0,
            0,
            out var handle,
            out var disposition
        );
        if (result != ErrorSuccess)
        {
            handle?.Dispose();
            throw new Win32Exception(
                result,
                "Unable to open service registry key '" + subKey + "' for privileged restore."
            );
        }
        // When the key had to exist but the probe just created it, the new key is deleted again,
        // and the method reports file-not-found. A failed deletion is reported instead, with its
        // NTSTATUS converted.
        if (!createIfMissing && disposition == RegCreatedNewKey)
        {
            var delete = NtDeleteKey(handle);
            handle.Dispose();
            if (delete != 0)
                throw new Win32Exception(
                    unchecked((int)RtlNtStatusToDosError((uint)delete)),
                    "A missing registry key '" + subKey + "' was created while probing and could not be removed."
                );
            throw new Win32Exception(ErrorFileNotFound, "Service registry key '" + subKey + "' is missing.");
        }
        // The link check is skipped only when the caller allows a link at this component.
        if (!allowSymbolicLink && IsRegistrySymbolicLink(handle))
        {
            handle.Dispose();
            throw new InvalidDataException("Service registry key '" + subKey + "' is a symbolic link.");
        }
        return handle;
    }

    /// <summary>
    /// A key counts as a link when its SymbolicLinkValue value exists with type REG_LINK. The
    /// size-only query returns success or more-data when the value exists and file-not-found when
    /// it does not; any other result throws.
    /// </summary>
    private static bool IsRegistrySymbolicLink(SafeRegistryHandle key)
    {
        var bufferBytes = 0u;
        var result = RegQueryValueEx(
            key,
            "SymbolicLinkValue",
            0,
            out var type,
            null,
            ref bufferBytes
        );
        if (result == ErrorFileNotFound)
            return false;
        if (result != ErrorSuccess && result != ErrorMoreData)
            throw new Win32Exception(result, "Unable to inspect registry symbolic-link metadata.");
        return type == RegLink;
    }

    /// <summary>
    /// Reopens the service key with restore access and flushes it. The phase appears only in the
    /// error message.
    /// </summary>
    private static void FlushServiceRegistryForRestore(string serviceName, ServiceTreeRestorePhase phase)
    {
        using var root = OpenServiceKeyForRestore(serviceName, string.Empty, createIfMissing: false);
        var result = RegFlushKey(root.Handle);
        if (result != ErrorSuccess)
            throw new Win32Exception(
                result,
                $"Unable to durably flush service registry rollback phase '{phase}'."
            );
    }

    /// <summary>
    /// Recapture through the restore-side opens, applying the same limits and class check as the
    /// first capture.
    /// </summary>
    private static MachineRegistryTreeState CaptureServiceTreeForRestore(string serviceName)
    {
        var keys = new List<MachineRegistryKeyState>();
        CaptureKey(serviceName, string.Empty, 0, keys, useRestoreAccess: true);
        return new MachineRegistryTreeState(keys);
    }

    /// <summary>
    /// Deletes a subtree depth-first, so each key's children are gone before NtDeleteKey runs on
    /// the key itself.
    /// </summary>
    private static void DeleteServiceSubtreeForRestore(string serviceName, string relativePath)
    {
        using var key = OpenServiceKeyForRestoreAllowingFinalLink(serviceName, relativePath);
        // A link's subkeys are not enumerated, since they would belong to its target. Only the
        // link key is deleted.
        if (!IsRegistrySymbolicLink(key.Handle))
        {
            foreach (var childName in key.GetSubKeyNames())
            {
                // Validation keeps a child name from adding extra path components when it is
                // appended.
                ValidateName(childName, "childName");
                DeleteServiceSubtreeForRestore(serviceName, relativePath + "\\" + childName);
            }
        }
        var result = NtDeleteKey(key.Handle);
        if (result != 0)
            throw new Win32Exception(
                unchecked((int)RtlNtStatusToDosError((uint)result)),
                "Unable to delete unexpected service registry subtree '" + relativePath + "'."
            );
    }

    /// <summary>
    /// Checks that the tree is non-empty, contains the root "", has no paths that differ only by
    /// case (set size equals list size), and has a parent for every path. The plan then holds three
    /// operations per key.
    /// </summary>
    internal static IReadOnlyList<ServiceTreeRestoreOperation> CreateServiceTreeRestorePlan(
        MachineRegistryTreeState tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(tree.Keys);
        if (tree.Keys.Count == 0)
            throw new InvalidDataException("Service registry tree is empty.");
        var paths = tree.Keys
            .Select(state => state.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!paths.Contains(string.Empty) || paths.Count != tree.Keys.Count)
            throw new InvalidDataException("Service registry tree paths are invalid.");
        // For example, "A\B" needs "A", and "A" needs "".
        foreach (var path in paths.Where(static path => path.Length > 0))
        {
            var split = path.LastIndexOf('\\');
            var parent = split < 0 ? string.Empty : path[..split];
            if (!paths.Contains(parent))
                throw new InvalidDataException(
                    "Service registry key '" + path + "' has no captured parent."
                );
        }
        // Sorted by depth, then by name. For keys "", "A" and "A\B" the set phase runs "", "A",
        // "A\B", so each parent exists before its children.
        var shallowFirst = tree.Keys
            .OrderBy(state => PathDepth(state.RelativePath))
            .ThenBy(state => state.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The prune and security phases use the reverse, "A\B", "A", "", so children are handled
        // before their parents. Three keys give nine operations.
        var pruningOrder = shallowFirst.Reverse().ToArray();
        return shallowFirst
            .Select(key => new ServiceTreeRestoreOperation(
                ServiceTreeRestorePhase.SetExpectedValuesAndFlush,
                key))
            .Concat(pruningOrder.Select(key => new ServiceTreeRestoreOperation(
                ServiceTreeRestorePhase.PruneUnexpectedStateAndFlush,
                key)))
            .Concat(pruningOrder.Select(key => new ServiceTreeRestoreOperation(
                ServiceTreeRestorePhase.ApplySecurityDescriptor,
                key)))
            .ToArray();
    }


    /// <summary>
    /// Returns the requested name together with the raw value under its actual casing, or a null
    /// value when no such value exists.
    /// </summary>
    public static MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name)
    {
        ValidateName(name, nameof(name));
        using var environment = Registry.LocalMachine.OpenSubKey(EnvironmentPath, writable: false)
            ?? throw new InvalidDataException("Machine environment registry key is missing.");
        var actualName = ResolveValueName(environment.GetValueNames(), name);
        return new MachineEnvironmentVariableState(name, actualName is null ? null : QueryRawValue(environment, actualName));
    }

    /// <summary>
    /// Finds the stored casing of a value name. For example, ["Path"] with "path" gives "Path", []
    /// gives null, and ["Path", "PATH"] throws as ambiguous.
    /// </summary>
    internal static string? ResolveValueName(IReadOnlyList<string> valueNames, string requestedName)
    {
        ArgumentNullException.ThrowIfNull(valueNames);
        ValidateName(requestedName, nameof(requestedName));
        var matches = valueNames
            .Where(candidate => string.Equals(candidate, requestedName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return matches.Length switch
        {
            0 => null,
            1 => matches[0],
            _ => throw new InvalidDataException(
                "Machine environment has ambiguous case variants for '" + requestedName + "'.")
        };
    }

    /// <summary>
    /// Opens the key writable, restores every variable, flushes, verifies each against a fresh
    /// capture, and broadcasts only after all checks pass.
    /// </summary>
    public static void RestoreMachineEnvironmentVariables(
        IReadOnlyList<MachineEnvironmentVariableState> variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        using var environment = Registry.LocalMachine.OpenSubKey(EnvironmentPath, writable: true)
            ?? throw new InvalidDataException("Machine environment registry key is missing.");
        RestoreMachineEnvironmentVariablesWithinKey(environment, variables);
        var flush = RegFlushKey(environment.Handle);
        if (flush != ErrorSuccess)
            throw new Win32Exception(flush, "Unable to durably flush machine environment rollback state.");
        // Verification compares the name without regard to case, but the value name's casing, the
        // kind and the bytes exactly.
        foreach (var variable in variables)
        {
            var actual = CaptureMachineEnvironmentVariable(variable.Name);
            if (!EnvironmentValuesEqual(variable, actual))
                throw new InvalidOperationException(
                    "Machine environment '" + variable.Name + "' did not retain rollback state."
                );
        }
        WindowsEnvironmentChangeNotifier.Broadcast();
    }

    /// <summary>
    /// Two passes, so an invalid entry anywhere throws before any variable is written.
    /// </summary>
    internal static void RestoreMachineEnvironmentVariablesWithinKey(
        RegistryKey key,
        IReadOnlyList<MachineEnvironmentVariableState> variables)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(variables);
        foreach (var variable in variables)
            ValidateMachineEnvironmentVariableRestoreWithinKey(key, variable);
        foreach (var variable in variables)
            RestoreMachineEnvironmentVariableWithinKey(key, variable);
    }

    /// <summary>
    /// Validates again on its own for direct callers. A null value deletes whichever casing exists;
    /// otherwise the stored raw value is written.
    /// </summary>
    internal static void RestoreMachineEnvironmentVariableWithinKey(
        RegistryKey key,
        MachineEnvironmentVariableState variable)
    {
        ValidateMachineEnvironmentVariableRestoreWithinKey(key, variable);
        var existingName = ResolveValueName(key.GetValueNames(), variable.Name);

        if (variable.Value is null)
        {
            if (existingName is not null)
                key.DeleteValue(existingName, throwOnMissingValue: true);
            return;
        }
        SetRawValue(key, variable.Value);
    }

    /// <summary>
    /// Ambiguous case variants throw during name resolution even when the value is null.
    /// </summary>
    private static void ValidateMachineEnvironmentVariableRestoreWithinKey(
        RegistryKey key,
        MachineEnvironmentVariableState variable)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(variable);
        ValidateName(variable.Name, nameof(variable));
        var existingName = ResolveValueName(key.GetValueNames(), variable.Name);
        if (variable.Value is null)
            return;
        ValidateName(variable.Value.Name, nameof(variable));
        // The stored value's name must match the variable name apart from case.
        if (!string.Equals(variable.Name, variable.Value.Name, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Machine environment '" + variable.Name + "' value name is inconsistent."
            );
        // Exact casing is needed because EnvironmentValuesEqual compares value names ordinally, so
        // a differently cased existing value is refused before any write.
        if (existingName is not null &&
            !string.Equals(existingName, variable.Value.Name, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Machine environment '{variable.Name}' has non-restorable value-name casing drift " +
                $"(actual '{existingName}', expected '{variable.Value.Name}').");
    }

    /// <summary>
    /// Pre-order walk: a key's entry is added before its children, whose names are sorted without
    /// regard to case, so the list order is repeatable.
    /// </summary>
    private static void CaptureKey(
        string serviceName,
        string relativePath,
        int depth,
        List<MachineRegistryKeyState> destination,
        bool useRestoreAccess)
    {
        // Checked on entry. For example, with 128 keys already captured, the next call throws.
        if (depth > MaximumTreeDepth || destination.Count >= MaximumTreeKeys)
            throw new InvalidDataException("Service registry tree exceeds the safety limit.");
        using var key = useRestoreAccess
            ? OpenServiceKeyForRestore(serviceName, relativePath, createIfMissing: false)
            : OpenServiceKeyForCapture(serviceName, relativePath);
        // Restore passes a null class when creating keys, so a key that has a class could not be
        // recreated exactly and is rejected here.
        EnsureRegistryKeyClassIsRestorable(key);
        var values = key.GetValueNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => QueryRawValue(key, name))
            .ToArray();
        // All descriptor sections are stored as SDDL so the security phase can reapply them in
        // full.
        var security = key.GetAccessControl(AccessControlSections.All);
        destination.Add(new MachineRegistryKeyState(
            relativePath,
            values,
            security.GetSecurityDescriptorSddlForm(AccessControlSections.All)));
        foreach (var childName in key.GetSubKeyNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            // Validated before being joined with a backslash into the child path.
            ValidateName(childName, "subKeyName");
            var childPath = relativePath.Length == 0
                ? childName
                : relativePath + "\\" + childName;
            CaptureKey(
                serviceName,
                childPath,
                depth + 1,
                destination,
                useRestoreAccess);
        }

    }

    /// <summary>
    /// The buffer holds up to 256 characters. On success, classLength comes back as the class
    /// name's length, which becomes the string.
    /// </summary>
    private static void EnsureRegistryKeyClassIsRestorable(RegistryKey key)
    {
        var classBuffer = new char[256];
        uint classLength = 256;
        var result = RegQueryInfoKey(
            key.Handle,
            classBuffer,
            ref classLength,
            0, 0, 0, 0, 0, 0, 0, 0, 0);
        if (result != ErrorSuccess)
            throw new Win32Exception(result, "Unable to inspect service registry key class metadata.");
        ValidateRegistryKeyClass(new string(classBuffer, 0, checked((int)classLength)));
    }

    /// <summary>
    /// Only an empty class name is accepted.
    /// </summary>
    internal static void ValidateRegistryKeyClass(string className)
    {
        ArgumentNullException.ThrowIfNull(className);
        if (className.Length != 0)
            throw new InvalidDataException(
                "Service registry keys with non-empty class metadata cannot be rolled back exactly.");
    }

    /// <summary>
    /// Sizes the value first, then reads it, allowing up to three attempts. For example, sized at
    /// 10 bytes but grown to 40 by the read, the next attempt allocates 40.
    /// </summary>
    internal static MachineRegistryValueState QueryRawValue(RegistryKey key, string valueName)
    {
        uint length = 0;
        var result = RegQueryValueEx(key.Handle, valueName, 0, out var type, null, ref length);
        if (result != ErrorSuccess && result != ErrorMoreData)
        {
            throw new Win32Exception(result, "Unable to size registry value '" + valueName + "'.");
        }
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Checked on every attempt, so a value grown past 1,048,576 bytes is refused rather
            // than allocated.
            if (length > MaximumValueBytes)
                throw new InvalidDataException("Registry value '" + valueName + "' exceeds the safety limit.");
            var buffer = new byte[checked((int)length)];
            var capacity = length;
            result = RegQueryValueEx(key.Handle, valueName, 0, out type, buffer, ref capacity);
            // A more-data result with a capacity over the cap is not retried and falls through to
            // the error below.
            if (result == ErrorMoreData && capacity <= MaximumValueBytes)
            {
                // A concurrent replacement may grow the value after sizing.
                length = capacity;
                continue;
            }
            if (result != ErrorSuccess)
                throw new Win32Exception(result, "Unable to read registry value '" + valueName + "'.");
            // The value may have shrunk after sizing, so the buffer is trimmed to the bytes
            // actually read.
            if (capacity != buffer.Length)
                Array.Resize(ref buffer, checked((int)capacity));
            return new MachineRegistryValueState(valueName, type, buffer);
        }
        // Reached only when the value grew on all three reads.
        throw new IOException("Registry value '" + valueName + "' changed during capture.");
    }

    /// <summary>
    /// Writes the captured kind and bytes unchanged; the length is converted with overflow
    /// checking.
    /// </summary>
    private static void SetRawValue(RegistryKey key, MachineRegistryValueState value)
    {
        var result = RegSetValueEx(
            key.Handle,
            value.Name,
            0,
            value.Kind,
            value.Data,
            checked((uint)value.Data.Length)
        );
        if (result != ErrorSuccess)
            throw new Win32Exception(result, "Unable to restore registry value '" + value.Name + "'.");
    }


    /// <summary>
    /// "" is 0, "A" is 1 and "A\B" is 2.
    /// </summary>
    private static int PathDepth(string path) =>
        path.Length == 0 ? 0 : path.Count(character => character == '\\') + 1;

    /// <summary>
    /// Both sides are sorted by path, then compared key by key: path without regard to case,
    /// normalized descriptor, and values sorted by name, each matched on name, kind and bytes.
    /// </summary>
    private static bool TreesEqual(
        MachineRegistryTreeState expected,
        MachineRegistryTreeState actual)
    {
        var leftKeys = expected.Keys.OrderBy(key => key.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
        var rightKeys = actual.Keys.OrderBy(key => key.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
        if (leftKeys.Length != rightKeys.Length)
            return false;
        for (var index = 0; index < leftKeys.Length; index++)
        {
            if (!string.Equals(leftKeys[index].RelativePath, rightKeys[index].RelativePath,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (!SecurityDescriptorsEqual(
                    leftKeys[index].SecurityDescriptorSddl,
                    rightKeys[index].SecurityDescriptorSddl))
                return false;
            var leftValues = leftKeys[index].Values
                .OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var rightValues = rightKeys[index].Values
                .OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (leftValues.Length != rightValues.Length)
                return false;
            for (var valueIndex = 0; valueIndex < leftValues.Length; valueIndex++)
                if (!RegistryValuesEqual(leftValues[valueIndex], rightValues[valueIndex]))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Two absent values match. A present value must match on exact value-name casing, kind and
    /// bytes.
    /// </summary>
    private static bool EnvironmentValuesEqual(
        MachineEnvironmentVariableState expected,
        MachineEnvironmentVariableState actual) =>
        string.Equals(expected.Name, actual.Name, StringComparison.OrdinalIgnoreCase) &&
        (
            expected.Value is null
                ? actual.Value is null
                : actual.Value is not null &&
                    string.Equals(expected.Value.Name, actual.Value.Name, StringComparison.Ordinal) &&
                    expected.Value.Kind == actual.Value.Kind &&
                    expected.Value.Data.AsSpan().SequenceEqual(actual.Value.Data)
        );

    /// <summary>
    /// Value names are compared without regard to case; kind and bytes must match exactly.
    /// </summary>
    private static bool RegistryValuesEqual(
        MachineRegistryValueState expected,
        MachineRegistryValueState actual) =>
        string.Equals(expected.Name, actual.Name, StringComparison.OrdinalIgnoreCase) &&
        expected.Kind == actual.Kind &&
        expected.Data.AsSpan().SequenceEqual(actual.Data);

    /// <summary>
    /// Both strings pass through RawSecurityDescriptor and back, so SDDL formatting differences do
    /// not count. A null on either side is never equal, so a missing descriptor fails verification.
    /// </summary>
    private static bool SecurityDescriptorsEqual(
        string? expected,
        string? actual) =>
        expected is not null &&
        actual is not null &&
        string.Equals(
            new RawSecurityDescriptor(expected).GetSddlForm(AccessControlSections.All),
            new RawSecurityDescriptor(actual).GetSddlForm(AccessControlSections.All),
            StringComparison.Ordinal
        );

    /// <summary>
    /// Accepts only a single non-blank path component: no NUL, no backslash, at most 8192
    /// characters.
    /// </summary>
    private static void ValidateName(string name, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name, parameterName);
        if (name.Length > 8192 || name.Contains('\0') || name.Contains('\\'))
            throw new ArgumentException("Registry name is invalid.", parameterName);
    }
}
