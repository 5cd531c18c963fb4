using System.Text.Json;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The uninstall rollback journal as JSON in its file store. The size cap leaves room for the
/// largest hosts file and registry snapshot the rollback policy accepts.
/// </summary>
internal sealed class MachineUninstallRollbackJournal(IMachineUninstallRollbackFileStore store) : IMachineUninstallRollbackJournal
{
    private const int MaximumBytes = 32 * 1024 * 1024;
    private readonly IMachineUninstallRollbackFileStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>An unreadable journal throws InvalidDataException instead of reading as absent.</summary>
    public MachineUninstallRollbackState? TryLoad()
    {
        var contents = _store.ReadIfPresent(MaximumBytes);
        if (contents is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<MachineUninstallRollbackState>(contents)
                ?? throw new InvalidDataException("Machine uninstall rollback journal is empty.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Machine uninstall rollback journal is malformed.", error);
        }
    }

    public void Save(MachineUninstallRollbackState state) => _store.WriteNew(Serialize(state));

    public void Replace(MachineUninstallRollbackState state) => _store.ReplaceExisting(Serialize(state));

    public void Delete() => _store.DeleteIfPresent();

    private static byte[] Serialize(MachineUninstallRollbackState state)
        => JsonSerializer.SerializeToUtf8Bytes(state ?? throw new ArgumentNullException(nameof(state)));
}
