/*
 * Turns a stream of raw presence and head-pose samples into proctoring events by tracking three
 * episodes: face absence, extreme yaw and extreme pitch. Observe checks each sample against a
 * one-second freshness rule and the latest face count. It then passes an active or inactive flag
 * to the matching Episode, which emits staged duration events at 3, 10 and 30 seconds and hands
 * finished runs to sliding-window Counters. A pose sample is used only when a presence sample in
 * the preceding second reported an acceptable face count. Events are built through
 * NativeProctoringCameraEventContract, whose table must contain every type name used here.
 */
namespace AlvaTo.Service.Backend;

using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Emits cumulative camera episode events from raw camera observations.
/// </summary>
public sealed class NativeProctoringCameraEpisodePolicy
{
    /// <summary>
    /// Maximum age of a sample, and maximum gap between consecutive samples of one kind; anything
    /// at or beyond one second counts as a break in the stream and clears state.
    /// </summary>
    private static readonly TimeSpan Freshness = TimeSpan.FromSeconds(1);
    /// <summary>
    /// When true, head pose is accepted with any nonzero face count and yaw up to 180 degrees;
    /// otherwise exactly one face is required and yaw is capped at 90.
    /// </summary>
    private readonly bool _primaryPoseWithMultipleFaces;

    /// <summary>
    /// Absence has no glance counters, so face losses shorter than 3 seconds are never counted;
    /// only runs reaching 3 seconds feed the 5-minute repeat counter, and only this episode has a
    /// 30-second stage.
    /// </summary>
    private readonly Episode _absence = new(
        "FACE_MISSING_PROLONGED",
        "SCENE_V4_prolonged_face_loss",
        new Counter("SCENE_V4_repeated_face_loss", 300_000, 3),
        Array.Empty<Counter>(),
        "SCENE_V4_very_long_absence");

    /// <summary>
    /// Every ended yaw run, however short, feeds the glance counter: for example, runs of 200, 200
    /// and 150 ms within 10 seconds make 3 entries totalling 550 ms, which meets both minimums and
    /// fires it.
    /// </summary>
    private readonly Episode _yaw = new(
        "HEAD_YAW_EXTREME_PROLONGED",
        "SCENE_V4_prolonged_side_stare",
        new Counter("SCENE_V4_repeated_yaw_extreme", 60_000, 3),
        [new Counter("SCENE_V4_repeated_glance", 10_000, 3, minTotalMs: 500)]);

    /// <summary>
    /// Pitch runs keep the sign of the pitch at their start; the first two glance counters accept
    /// only direction 1 and the third only direction -1, and the 10-second escalation is skipped
    /// for direction -1.
    /// </summary>
    private readonly Episode _pitch = new(
        "HEAD_PITCH_EXTREME_PROLONGED",
        "SCENE_V4_sustained_down_stare",
        new Counter("SCENE_V4_repeated_pitch_extreme", 60_000, 3),
        [new Counter("SCENE_V4_repeated_brief_downward_gazes", 30_000, 4, minTotalMs: 800, requiredDirection: 1),
         new Counter("SCENE_V4_frequent_down_peeks", 30_000, 5, minTotalMs: 1_000, requiredDirection: 1),
         new Counter("SCENE_V4_persistent_thinking_up", 60_000, 3, minTotalMs: 1_500, requiredDirection: -1)]);

    /// <summary>
    /// Timestamp of the last accepted presence sample; pose samples must fall within a second after
    /// it.
    /// </summary>
    private DateTimeOffset? _presenceAt;
    /// <summary>
    /// Timestamp of the last accepted pose sample, used to drop out-of-order poses and to detect
    /// gaps.
    /// </summary>
    private DateTimeOffset? _poseAt;
    private int _faces;

    public NativeProctoringCameraEpisodePolicy(bool primaryPoseWithMultipleFaces = false)
    {
        _primaryPoseWithMultipleFaces = primaryPoseWithMultipleFaces;
    }

    /// <summary>
    /// Returns the events triggered by this one sample, possibly none; other raw event types are
    /// ignored without touching state.
    /// </summary>
    public IReadOnlyList<NativeProctoringSensorObservation> Observe(RawEvent sample, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(sample);
        if (sample is not (PresenceCheckEvent or HeadPoseRawEvent)) return [];
        // A future timestamp, or one at least a second older than now, clears all episodes and
        // counters, so stale data cannot extend an episode.
        if (sample.Timestamp > now || now - sample.Timestamp >= Freshness)
        {
            Reset();
            return [];
        }
        var output = new List<NativeProctoringSensorObservation>();

        if (sample is PresenceCheckEvent presence)
        {
            // Samples no newer than the last presence are dropped silently, which keeps timestamps
            // strictly increasing.
            if (_presenceAt is { } lastPresence && sample.Timestamp <= lastPresence) return output;
            // A negative count, or a HasFace flag that disagrees with the count, is treated as
            // inconsistent and clears everything.
            if (presence.FaceCount < 0 || presence.HasFace != presence.FaceCount > 0)
            {
                Reset(); return output;
            }
            // A gap of a second or more between presence samples restarts tracking, but this
            // sample is still recorded afterwards.
            if (_presenceAt is { } recordedPresence && sample.Timestamp - recordedPresence >= Freshness) Reset();
            _presenceAt = sample.Timestamp;
            _faces = presence.FaceCount;
            _absence.Observe(_faces == 0, sample.Timestamp, 0, output);
            // Pose runs cannot continue without a usable face count, so they are closed here
            // without reporting glances.
            if (_faces == 0 || (!_primaryPoseWithMultipleFaces && _faces != 1))
            {
                _yaw.Reset(); _pitch.Reset(); _poseAt = null;
            }
            return output;
        }

        if (sample is not HeadPoseRawEvent pose) return output;
        if (_poseAt is { } lastPose && sample.Timestamp <= lastPose) return output;
        // Any of these discards pose state: the wrong face count; no presence, or presence later
        // than the pose or at least a second before it; non-finite angles; or angles outside the
        // allowed range.
        if (_faces == 0 || (!_primaryPoseWithMultipleFaces && _faces != 1) ||
            _presenceAt is not { } presenceAt || presenceAt > sample.Timestamp ||
            sample.Timestamp - presenceAt >= Freshness ||
            !double.IsFinite(pose.YawDeg) || !double.IsFinite(pose.PitchDeg) ||
            Math.Abs(pose.YawDeg) > (_primaryPoseWithMultipleFaces ? 180d : 90d) ||
            Math.Abs(pose.PitchDeg) > 90d)
        {
            _yaw.Reset(); _pitch.Reset(); _poseAt = null; return output;
        }
        // A gap of a second or more between poses closes both pose runs and clears their counters
        // before this sample starts fresh.
        if (_poseAt is { } recordedPose && sample.Timestamp - recordedPose >= Freshness) { _yaw.Reset(); _pitch.Reset(); }
        _poseAt = sample.Timestamp;
        // Yaw direction is fixed at 0, so turns to either side count together against the
        // 22-degree threshold.
        _yaw.Observe(Math.Abs(pose.YawDeg) >= 22, sample.Timestamp, 0, output);
        // Math.Sign gives -1, 0 or 1; a pitch of 0 is never active, so active pitch runs start
        // with direction 1 or -1.
        _pitch.Observe(Math.Abs(pose.PitchDeg) >= 22, sample.Timestamp, Math.Sign(pose.PitchDeg), output);
        return output;
    }

    /// <summary>
    /// Clears every timestamp, the face count, all episodes and their counters; Observe also calls
    /// it on stale or inconsistent input.
    /// </summary>
    public void Reset()
    {
        _presenceAt = null; _poseAt = null; _faces = 0;
        _absence.Reset(); _yaw.Reset(); _pitch.Reset();
    }

    /// <summary>
    /// Tracks one continuous run of active samples and its staged escalation; each stage is emitted
    /// at most once per run.
    /// </summary>
    private sealed class Episode
    {
        private readonly string _durationType;
        private readonly string _escalationType;
        private readonly Counter _repeated;
        private readonly Counter[] _glances;
        private readonly string _longType;
        private DateTimeOffset? _since;
        private int _direction;
        private int _stage;

        public Episode(string durationType, string escalationType, Counter repeated, Counter[] glances, string longType = null)
        {
            _durationType = durationType;
            _escalationType = escalationType;
            _repeated = repeated;
            _glances = glances;
            _longType = longType;
        }

        /// <summary>
        /// A run starts on the first active sample and ends at the first inactive one, with elapsed
        /// time measured to that sample: a run last seen active at 2.9 s and ended by a sample at
        /// 3.1 s still emits its 3-second event before closing.
        /// </summary>
        public void Observe(bool active, DateTimeOffset at, int direction, List<NativeProctoringSensorObservation> reports)
        {
            if (_since is null)
            {
                if (!active) return;
                _since = at; _direction = direction;
            }
            var elapsed = (at - _since.Value).TotalMilliseconds;
            if (_stage < 1 && elapsed >= 3_000)
            {
                _stage = 1;
                reports.Add(NativeProctoringCameraEventContract.Create(_durationType, at, durationMs: 3_000));
                // Only runs reaching 3 seconds feed the repeat counter, with zero duration, so it
                // counts runs rather than time.
                _repeated.Record(at, 0, _direction, reports);
            }
            if (_stage < 2 && elapsed >= 10_000)
            {
                _stage = 2;
                if (_direction >= 0)
                    reports.Add(NativeProctoringCameraEventContract.Create(_escalationType, at, durationMs: 10_000));
            }
            if (_stage < 3 && elapsed >= 30_000)
            {
                _stage = 3;
                if (_longType is not null)
                    reports.Add(NativeProctoringCameraEventContract.Create(_longType, at, durationMs: 30_000));
            }
            if (!active)
            {
                // Every ended run, long or short, goes to the glance counters with its full length
                // truncated to whole milliseconds.
                foreach (var glance in _glances) glance.Record(at, (int)elapsed, _direction, reports);
                EndEpisode();
            }
        }

        private void EndEpisode()
        {
            _since = null; _stage = 0; _direction = 0;
        }

        /// <summary>
        /// Unlike EndEpisode, this also empties the counters' windows.
        /// </summary>
        public void Reset()
        {
            EndEpisode();
            _repeated.Reset();
            foreach (var glance in _glances) glance.Reset();
        }
    }

    /// <summary>
    /// Sliding-window counter that reports when enough entries, and enough total duration if a
    /// minimum is set, fall within the window.
    /// </summary>
    private sealed class Counter
    {
        private readonly string _type;
        private readonly int _windowMs;
        private readonly int _minCount;
        private readonly int? _minTotalMs;
        private readonly int? _requiredDirection;
        private readonly Queue<(DateTimeOffset At, int Duration)> _entries = new();
        private bool _emitted;

        public Counter(string type, int windowMs, int minCount, int? minTotalMs = null, int? requiredDirection = null)
        {
            _type = type;
            _windowMs = windowMs;
            _minCount = minCount;
            _minTotalMs = minTotalMs;
            _requiredDirection = requiredDirection;
        }

        public void Record(DateTimeOffset at, int duration, int direction,
            List<NativeProctoringSensorObservation> reports)
        {
            // Entries in the wrong direction are ignored entirely and leave the emitted flag
            // unchanged.
            if (_requiredDirection is { } required && required != direction) return;
            var floor = at.AddMilliseconds(-_windowMs);
            while (_entries.TryPeek(out var oldest) && oldest.At < floor) _entries.Dequeue();
            _entries.Enqueue((at, duration));
            while (_entries.Count > 4096) _entries.Dequeue();
            var total = _entries.Sum(e => (long)e.Duration);
            var matched = _entries.Count >= _minCount && (_minTotalMs is not { } minTotal || total >= minTotal);
            // Emits only on the transition into a match; _emitted follows the latest result, so
            // the counter re-arms after a later Record no longer matches.
            if (matched && !_emitted)
            {
                reports.Add(NativeProctoringCameraEventContract.Create(
                    _type, at, count: _entries.Count, windowMs: _windowMs,
                    totalMs: _minTotalMs is null ? null : (int)Math.Min(total, int.MaxValue)));
            }
            _emitted = matched;
        }

        public void Reset()
        {
            _entries.Clear();
            _emitted = false;
        }
    }
}

/// <summary>
/// Maps each event type to its severity, description, description code, optional scene label and
/// optional key, and builds the observation payload.
/// </summary>
internal static class NativeProctoringCameraEventContract
{
    private static readonly Dictionary<string, Definition> Definitions = new(StringComparer.Ordinal)
    {
        ["FACE_MISSING_PROLONGED"] = new("warning", "얼굴이 감지되지 않았습니다 (3초 이상)",
            "duration.face_absent.prolonged", null, "face_missing"),
        ["HEAD_PITCH_EXTREME_PROLONGED"] = new("warning", "고개가 과도하게 위/아래로 움직였습니다 (3초 이상)",
            "duration.head_pitch_extreme.prolonged", null, "head_pitch_extreme"),
        ["HEAD_YAW_EXTREME_PROLONGED"] = new("warning", "고개가 과도하게 옆으로 돌아갔습니다 (3초 이상)",
            "duration.head_yaw_extreme.prolonged", null, "head_yaw_extreme"),
        ["SCENE_V4_frequent_down_peeks"] = new("danger", "30초 내 아래 방향 5회 이상 짧게 주시",
            "scene.v4.frequent_down_peeks", "아래 고빈도 주시", null),
        ["SCENE_V4_persistent_thinking_up"] = new("warning", "1분 내 위 방향을 3회 이상 주시",
            "scene.v4.persistent_thinking_up", "위 방향 반복 주시", null),
        ["SCENE_V4_prolonged_face_loss"] = new("warning", "얼굴이 10초 이상 카메라에서 벗어남",
            "scene.v4.prolonged_face_loss", "장시간 얼굴 미감지", null),
        ["SCENE_V4_prolonged_side_stare"] = new("warning", "옆 방향을 10초 이상 연속 주시",
            "scene.v4.prolonged_side_stare", "옆 10초+ 주시", null),
        ["SCENE_V4_repeated_brief_downward_gazes"] = new("danger", "책상 아래 방향을 짧게 반복 주시 (30초 내 4회+, 누적 0.8초+)",
            "scene.v4.repeated_brief_downward_gazes", "아래 방향 짧은 반복 주시", null),
        ["SCENE_V4_repeated_face_loss"] = new("warning", "얼굴이 5분 내 3회 이상 카메라 프레임을 벗어남",
            "scene.v4.repeated_face_loss", "얼굴 반복 미감지", null),
        ["SCENE_V4_repeated_glance"] = new("warning", "옆 방향을 3회 이상 반복 주시",
            "scene.v4.repeated_glance", "옆 3회+ 반복 주시", null),
        ["SCENE_V4_repeated_pitch_extreme"] = new("warning", "고개를 60초 내 3회 과도하게 위/아래로 움직임",
            "scene.v4.repeated_pitch_extreme", "고개 반복적 상하 회전", null),
        ["SCENE_V4_repeated_yaw_extreme"] = new("warning", "고개를 60초 내 3회 과도하게 옆으로 돌림",
            "scene.v4.repeated_yaw_extreme", "고개 반복적 옆 회전", null),
        ["SCENE_V4_sustained_down_stare"] = new("warning", "아래 방향을 10초 이상 연속 주시",
            "scene.v4.sustained_down_stare", "아래 10초+ 주시", null),
        ["SCENE_V4_very_long_absence"] = new("danger", "얼굴이 30초 이상 카메라에서 벗어남",
            "scene.v4.very_long_absence", "30초+ 얼굴 미감지", null),
    };

    private sealed record Definition(string Severity, string Description, string DescriptionCode,
        string Label, string Key);

    /// <summary>
    /// Null-safe membership test against the definition table.
    /// </summary>
    public static bool IsCameraEvent(string type) => type is not null && Definitions.ContainsKey(type);

    public static NativeProctoringSensorObservation Create(
        string type,
        DateTimeOffset at,
        int? durationMs = null,
        int? count = null,
        int? windowMs = null,
        int? totalMs = null)
    {
        // An unknown type throws KeyNotFoundException, so every type passed in must appear in
        // Definitions.
        var definition = Definitions[type];
        // Entries with a Key, which are the three duration events, get a seconds parameter of 3;
        // all others get an empty parameter map.
        var data = new Dictionary<string, object?>
        {
            ["description"] = definition.Description,
            ["descriptionCode"] = definition.DescriptionCode,
            ["descriptionParams"] = definition.Key == null
                ? new Dictionary<string, int>()
                : new Dictionary<string, int> { ["seconds"] = 3 },
        };
        if (definition.Label != null) data["sceneLabel"] = definition.Label;
        if (definition.Key != null) data["key"] = definition.Key;
        // Optional metrics are added only when supplied: duration events pass durationMs, counters
        // pass count and windowMs, and totalMs appears only when a minimum total is configured.
        if (durationMs is not null) data["durationMs"] = durationMs;
        if (count is not null) data["count"] = count;
        if (windowMs is not null) data["windowMs"] = windowMs;
        if (totalMs is not null) data["totalMs"] = totalMs;

        // Severity comes from the table, and the source tag is the same for every camera event.
        return new NativeProctoringSensorObservation(
            type,
            "windows_native.camera",
            at,
            data) { Severity = definition.Severity };
    }
}
