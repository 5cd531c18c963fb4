using System.Text.Json;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// Keeps the latest <see cref="CheckinProgressSnapshot"/> in one JSON file. Saving replaces the
/// file through a temporary copy, so a crash never leaves half a record.
/// </summary>
public sealed class CheckinProgressStore
{
    private readonly string _path;

    public CheckinProgressStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>The saved record when it matches session, client and device; otherwise null.</summary>
    public CheckinProgressSnapshot? Load(string sessionId, string clientId, string deviceId)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<CheckinProgressSnapshot>(
                File.ReadAllText(_path), RpcEnvelopeExtensions.CamelCaseOptions);
            return saved is not null && saved.Metrics is not null
                && saved.SessionId == sessionId && saved.ClientId == clientId && saved.DeviceId == deviceId
                ? saved
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(CheckinProgressSnapshot progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(progress, RpcEnvelopeExtensions.CamelCaseOptions));
        File.Move(temporary, _path, overwrite: true);
    }

    /// <summary>Deletes the saved record; a missing file is fine.</summary>
    public void Clear() => File.Delete(_path);
}
