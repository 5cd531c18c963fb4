/*
 * Builds a device-status heartbeat for the current proctoring session and later tells whether a
 * given heartbeat still matches it. Create returns a payload only while the session has both ids
 * and is waiting, active or paused. The payload records the instance that created it and the
 * session generation, and IsCurrent compares these with the latest snapshot.
 */
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend;

public sealed class NativeProctoringDeviceStatus(ProctoringSessionContext session)
{
    private readonly ProctoringSessionContext _session = session;

    public object? Create()
    {
        var (current, generation) = _session.GetSnapshot();
        // The null-forgiving operator is backed by IsOpen, which has already rejected a null
        // snapshot.
        return IsOpen(current) ? new Payload(this, current!, generation) : null;
    }

    internal bool IsCurrent(object? payload)
    {
        var (current, generation) = _session.GetSnapshot();
        // The check fails for payloads from another instance or an earlier generation, and for any
        // payload once the session is no longer open.
        return payload is Payload status && ReferenceEquals(status.Owner, this) && status.Generation == generation && IsOpen(current);
    }
    private static bool IsOpen(ProctoringSessionSnapshot? current) => current is not null && !string.IsNullOrWhiteSpace(current.SessionId) && !string.IsNullOrWhiteSpace(current.ClientId)
        && (string.Equals(current.State, "waiting", StringComparison.OrdinalIgnoreCase) || string.Equals(current.State, "active", StringComparison.OrdinalIgnoreCase) || string.Equals(current.State, "paused", StringComparison.OrdinalIgnoreCase));
    private sealed class Payload
    {
        public Payload(NativeProctoringDeviceStatus owner, ProctoringSessionSnapshot current, long generation)
        {
            Owner = owner; Generation = generation;
            MessageType = "PROCTOR_HEARTBEAT"; SessionId = current.SessionId; ClientId = current.ClientId;
            // Platform details are fixed values and do not depend on the session.
            Data = new { type = "DEVICE_STATUS", features = new { platform = new { os = "Windows", processArchitecture = "Win32", launcher = "windows" } } };
        }
        /// <summary>
        /// Owner and Generation exist only for IsCurrent and are left out of the serialized JSON.
        /// </summary>
        [JsonIgnore] public NativeProctoringDeviceStatus Owner { get; }
        [JsonIgnore] public long Generation { get; }
        [JsonPropertyName("messageType")] public string MessageType { get; }
        [JsonPropertyName("sessionId")] public string SessionId { get; }
        [JsonPropertyName("clientId")] public string ClientId { get; }
        [JsonPropertyName("data")] public object Data { get; }
    }
}
