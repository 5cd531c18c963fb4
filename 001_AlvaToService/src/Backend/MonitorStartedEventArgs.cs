namespace AlvaTo.Service.Backend;

public sealed class MonitorStartedEventArgs : EventArgs
{
    public MonitorStartedEventArgs(
        string eventName,
        string clientId,
        string teacherId,
        string roomId,
        string peerId,
        IReadOnlyList<string>? streams = null,
        IReadOnlyList<string>? requestedStreams = null,
        IReadOnlyList<string>? targetClientIds = null,
        string? sessionId = null)
    {
        EventName = eventName;
        ClientId = clientId;
        TeacherId = teacherId;
        RoomId = roomId;
        PeerId = peerId;
        Streams = streams ?? Array.Empty<string>();
        // A null requestedStreams falls back to Streams, so the Teacher* checks then read the
        // actual streams. An explicit empty list is kept as empty.
        RequestedStreams = requestedStreams ?? Streams;
        TargetClientIds = targetClientIds ?? Array.Empty<string>();
        SessionId = sessionId;
    }

    public string EventName { get; }

    public string ClientId { get; }

    public string TeacherId { get; }

    public string RoomId { get; }

    public string PeerId { get; }

    public IReadOnlyList<string> Streams { get; }

    public IReadOnlyList<string> RequestedStreams { get; }

    public IReadOnlyList<string> TargetClientIds { get; }

    public string? SessionId { get; }

    /// <summary>
    /// Stream names are matched case-insensitively, and "camera" and "webcam" count alike.
    /// </summary>
    public bool RequestsCamera => Streams.Any(stream =>
        string.Equals(stream, "camera", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "webcam", StringComparison.OrdinalIgnoreCase));

    public bool RequestsMicrophone => Streams.Any(stream =>
        string.Equals(stream, "mic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "microphone", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "audio", StringComparison.OrdinalIgnoreCase));

    public bool TeacherRequestsCamera => RequestedStreams.Any(stream =>
        string.Equals(stream, "camera", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "webcam", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty RequestedStreams counts as a microphone request but not a camera request. With both
    /// lists null this is true.
    /// </summary>
    public bool TeacherRequestsMicrophone => RequestedStreams.Count == 0 || RequestedStreams.Any(stream =>
        string.Equals(stream, "mic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "microphone", StringComparison.OrdinalIgnoreCase)
        || string.Equals(stream, "audio", StringComparison.OrdinalIgnoreCase));
}
