using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Collects what the native sensors actually observed between two heartbeats: raw sensor input by
/// kind, the latest vision metrics and the latest voice summary. Each heartbeat takes and clears
/// the collection.
/// </summary>
public sealed class NativeObservationMetrics
{
    private const string HeartbeatMessageType = "PROCTOR_HEARTBEAT";
    private const string HeartbeatType = "HEARTBEAT";
    private const string MetricsSource = "windows_native.metrics";

    private readonly object _gate = new();
    private readonly NativeObservationScopes _scopes;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, long> _inputs = new(StringComparer.Ordinal);
    private NativeObservationScope? _scope;
    private long _visionFrames;
    private ProctoringVisionObservation? _vision;
    private NativeVoiceSummary? _voice;

    public NativeObservationMetrics(NativeObservationScopes scopes, TimeProvider? timeProvider = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Counts one raw sensor event under its kind, if it belongs to the current scope.</summary>
    public void RecordInput(RawEvent sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        var scope = _scopes.CaptureSensor(sample.Timestamp);
        if (scope is null) return;
        lock (_gate)
        {
            Adopt(scope);
            var kind = sample.GetType().Name;
            _inputs[kind] = _inputs.GetValueOrDefault(kind) + 1;
        }
    }

    /// <summary>Keeps the latest analysed frame of its scope.</summary>
    public void RecordVision(ProctoringVisionObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (_gate)
        {
            Adopt(observation.Scope);
            _visionFrames++;
            _vision = observation;
        }
    }

    /// <summary>Keeps the latest voice summary of its scope.</summary>
    public void RecordVoice(NativeVoiceSummary summary, DateTimeOffset timestamp, NativeObservationScope scope)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(scope);
        lock (_gate)
        {
            Adopt(scope);
            _voice = summary;
        }
    }

    /// <summary>
    /// Builds the heartbeat of what was collected since the last call and clears it. Returns null
    /// when nothing was collected or its scope is no longer current. The payload is tagged with its
    /// scope, so the event channel can tell whether it is still current.
    /// </summary>
    public object? TakeHeartbeat()
    {
        NativeObservationScope? scope;
        object payload;
        lock (_gate)
        {
            scope = _scope;
            if (scope is null || !_scopes.IsCurrent(scope))
            {
                Clear();
                return null;
            }

            var session = scope.Session;
            var vision = _vision?.Metrics;
            payload = new
            {
                messageType = HeartbeatMessageType,
                sessionId = session.SessionId,
                clientId = session.ClientId,
                data = new
                {
                    type = HeartbeatType,
                    source = MetricsSource,
                    timestamp = _time.GetUtcNow().ToUnixTimeMilliseconds(),
                    sessionId = session.SessionId,
                    inputs = new Dictionary<string, long>(_inputs),
                    vision = vision is null ? null : new
                    {
                        frames = _visionFrames,
                        observedAt = _vision!.Timestamp.ToUnixTimeMilliseconds(),
                        faceCount = vision.FaceCount,
                        headPitch = vision.HeadPitch,
                        headYaw = vision.HeadYaw,
                        headRoll = vision.HeadRoll,
                        headDeviation = vision.HeadDeviation,
                        gazeDeviation = vision.GazeDeviation,
                        blinksPerMinute = vision.BlinksPerMinute,
                    },
                    voice = _voice is null ? null : new
                    {
                        voiceActivityRatio = _voice.VoiceActivityRatio,
                        conversationPatternScore = _voice.ConversationPatternScore,
                        voiceLevels = _voice.VoiceLevels,
                    },
                },
            };
            Clear();
        }

        return _scopes.Tag(payload, scope);
    }

    /// <summary>Switching to another scope drops what was collected under the previous one.</summary>
    private void Adopt(NativeObservationScope scope)
    {
        if (_scope is not null && _scope != scope) Clear();
        _scope = scope;
    }

    private void Clear()
    {
        _scope = null;
        _inputs.Clear();
        _visionFrames = 0;
        _vision = null;
        _voice = null;
    }
}
