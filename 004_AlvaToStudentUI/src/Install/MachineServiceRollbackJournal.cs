using System.Text.Json;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The install rollback journal as JSON in its file store.
/// </summary>
internal sealed class MachineServiceRollbackJournal(IMachineServiceRollbackFileStore store) : IMachineServiceRollbackJournal
{
    /// <summary>
    /// The store caps reads at 1 MiB (1,048,576 bytes), which bounds what is parsed.
    /// </summary>
    private const int MaximumBytes = 1024 * 1024;
    private readonly IMachineServiceRollbackFileStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>An unreadable journal throws InvalidDataException instead of reading as absent.</summary>
    public MachineServiceRollbackState? TryLoad()
    {
        var contents = _store.ReadIfPresent(MaximumBytes);
        if (contents is null)
        {
            return null;
        }

        try
        {
            // A document holding JSON null deserializes to null and is reported as an empty
            // journal rather than as absent.
            return JsonSerializer.Deserialize<MachineServiceRollbackState>(contents)
                ?? throw new InvalidDataException("Machine service rollback journal is empty.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Machine service rollback journal is malformed.", error);
        }
    }

    public void Save(MachineServiceRollbackState state)
        => _store.WriteNew(JsonSerializer.SerializeToUtf8Bytes(state ?? throw new ArgumentNullException(nameof(state))));

    public void Delete() => _store.DeleteIfPresent();
}
