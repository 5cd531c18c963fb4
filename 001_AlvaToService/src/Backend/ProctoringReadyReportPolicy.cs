/*
 * Builds the PROCTOR_READY message as nested anonymous objects whose member names become the
 * message keys when serialized. The outer object holds the message type and ids, wraps an
 * info-level envelope with the timestamp, and inside it a payload with normalized camera and
 * microphone permissions, screen share support and a native-windows source. The source payload
 * repeats the client id and timestamp as a baseline and lists the capture fields as nulls.
 */
namespace AlvaTo.Service.Backend;

public static class ProctoringReadyReportPolicy
{
    public const string NativeWindowsSource = "native-windows";
    public const string MessageType = "PROCTOR_READY";
    public const int BaselineVersion = 1;

    public static object Build(
        string sessionId,
        string clientId,
        string cameraPermission,
        string microphonePermission,
        bool screenShareSupported,
        long timestampMs)
    {
        // Null, empty or whitespace ids throw before any object is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        var sourcePayload = new
        {
            baselineVersion = BaselineVersion,
            clientId,
            baselineTimestampMs = timestampMs,
            actorRole = (object?)null,
            captureStartTimestampMs = (object?)null,
            captureStopTimestampMs = (object?)null,
            captureError = (object?)null
        };
        var payload = new
        {
            camera = Normalize(cameraPermission),
            microphone = Normalize(microphonePermission),
            screenShareSupported,
            source = NativeWindowsSource,
            sourcePayload
        };
        var dataEnvelope = new
        {
            level = "info",
            timestampMs,
            payload
        };
        return new
        {
            messageType = MessageType,
            sessionId,
            clientId,
            dataEnvelope
        };
    }

    /// <summary>
    /// Trims the value and matches it case-insensitively: " Granted " gives "granted"; null, blank
    /// or any other word such as "prompt" gives "pending".
    /// </summary>
    public static string Normalize(string? permission)
    {
        if (string.IsNullOrWhiteSpace(permission)) return "pending";
        var normalized = permission.Trim();
        if (string.Equals(normalized, "granted", StringComparison.OrdinalIgnoreCase))
            return "granted";
        if (string.Equals(normalized, "denied", StringComparison.OrdinalIgnoreCase))
            return "denied";
        return "pending";
    }
}
