using System.Net.Http.Json;
using System.Text.Json;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.BehaviorAnalysis.Models;
using AlvaTo.BehaviorAnalysis.Upload;
using SocketIOClient;

namespace AlvaTo.Service.Backend;

public interface IMediaServerSocket : IAsyncDisposable
{
    bool IsConnected { get; }
    string NamespacePath { get; }

    Task ConnectAsync(CancellationToken ct);
    void Subscribe(string eventName, Func<JsonElement, Task> handler);
    /// <summary>
    /// This takes already-serialized JSON text, while IEmitAckChannel takes an object payload.
    /// </summary>
    Task EmitAsync(string eventName, string payloadJson, CancellationToken ct);
    Task EmitBinaryAsync(string eventName, byte[] data, CancellationToken ct);
    /// <summary>
    /// The acknowledgement is nullable here, unlike IEmitAckChannel.EmitAckAsync, so callers must
    /// handle null.
    /// </summary>
    Task<JsonElement?> EmitWithAckAsync(string eventName, string payloadJson, TimeSpan timeout, CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
    event EventHandler? Connected;
    event EventHandler<string>? Disconnected; // reason
}
public interface IProctoringEventChannel
{
    Task EmitProctoringAsync(string eventName, object payload, CancellationToken ct);
}
public interface IEmitAckChannel
{
    Task<JsonElement> EmitAckAsync(string eventName, object payload, TimeSpan timeout, CancellationToken ct);
    Task EmitAsync(string eventName, object payload, CancellationToken ct);
    Task EmitBinaryAsync(string eventName, byte[] data, CancellationToken ct);
}

/// <summary>
/// These values match MediaRequestStreamQualityCommand and ScreenSharePriorityQualityCommand. Keep
/// the three in step if any code converts between them by number.
/// </summary>
internal enum FocusTimeQualityCommand
{
    None = 0,
    RequestPriorityBoost = 1,
    ReleasePriorityBoost = 2,
}

internal enum MediaRequestStreamQualityCommand
{
    None = 0,
    RequestPriorityBoost = 1,
    ReleasePriorityBoost = 2,
}

internal enum MediaServerMediaInboundEventKind
{
    /// <summary>
    /// Unknown is the zero value, so a default-initialized kind reads as an unrecognized event.
    /// </summary>
    Unknown = 0,
    FocusStarted = 1,
    FocusEnded = 2,
    ProgramConfigUpdated = 3,
    ForbidListUpdated = 4,
    ScreenLocked = 5,
    ScreenUnlocked = 6,
    ClassUpdated = 7,
    ConsentUpdated = 8,
    RequestStreamQuality = 9,
    FileLinkChanged = 10,
    ProctoringMonitorStarted = 11,
    ProctoringMonitorStopped = 12,
    ProctoringSettingsUpdated = 13,
    StudentPinned = 14,
    StudentUnpinned = 15,
    FocusTimeQualityChanged = 16,
}

internal enum MediaServerProctoringInboundEventKind
{
    /// <summary>
    /// Unknown is the zero value, so a default-initialized kind reads as an unrecognized event.
    /// </summary>
    Unknown = 0,
    Start = 1,
    TerminalEnd = 2,
    SessionJoined = 3,
    Freeze = 4,
    Unfreeze = 5,
    MonitorStarted = 6,
    MonitorStopped = 7,
    SettingsUpdated = 8,
    ConsentUpdated = 9,
    UrlPolicy = 10,
    BlocklistUpdated = 11,
    Warning = 12,
    TeacherMessage = 13,
    Pause = 14,
    Resume = 15,
    StudentSubmitted = 16,
    SeatClaimed = 17,
    TimerSynced = 18,
    TimerChanged = 19,
    ProgramsChanged = 20,
    BlocklistChanged = 21,
}

/// <summary>
/// ApplyEnd is the zero value, so a default-initialized decision means the end is applied, not
/// skipped.
/// </summary>
internal enum ProctoringAutoEndSafetyElapsedDecision
{
    ApplyEnd = 0,
    SkipNotProctoring = 1,
    SkipStaleSession = 2,
}

public static class ProctoringPermissionState
{
    /// <summary>
    /// These are strings rather than an enum, so the lowercase text is the value itself.
    /// </summary>
    public const string Granted = "granted";
    public const string Denied = "denied";
    public const string Pending = "pending";
}

internal enum ProctoringSessionSettingsMissingAction
{
    /// <summary>
    /// Shares values 0 to 2 with ProctoringSessionSettingsApplicationAction. It lacks
    /// ApplyWebSettings because there are no settings to apply.
    /// </summary>
    Skip = 0,
    ResetToAllowlist = 1,
    FailClosedBlockAllWeb = 2,
}
