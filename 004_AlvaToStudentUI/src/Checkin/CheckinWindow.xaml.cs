/*
 * Runs a student check-in window through a fixed order of steps: display check, text input,
 * typing, camera photo, microphone, pen, gaze and head pose, then screen sharing and a closing
 * breathing screen. BindCheckin attaches the service pipe and starts RestoreCheckinAsync, which
 * reads session status and consent, may resume from progress saved on disk, and only then sets
 * _bindingReady; until that flag is set, most handlers return without acting. Render is the
 * central switch: it saves progress, then shows the panel for _step, and every navigation handler
 * changes _step and calls it. The screen-share step submits the metrics and photo through the port
 * and moves to Meditation, where completion is reported once. Closing is cancelled unless the
 * controller path or a reported completion allows it, and OnClosedCleanup cancels _checkinLifetime
 * so that late async continuations return early.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AlvaTo.Student.UI.Checkin.Meditation;
using AlvaTo.Student.UI.Checkin.Sensors;
using AlvaTo.Student.UI.Checkin.Stylus;
using AlvaTo.Student.UI.Checkin.Typing;
using Serilog;
using AlvaTo.Common.Checkin;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// 체크인 흐름 창. 화면 점검·입력·타이핑·카메라 사진·마이크·펜·시선/머리 자세 단계를 거쳐
/// 화면 공유를 시작하고 측정값과 본인 확인 사진을 제출한 뒤 명상(호흡) 화면을 보여 준다.
/// 창 닫기 방지: 체크인 중에는 컨트롤러 종료 경로 외에는 닫히지 않는다.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public partial class CheckinWindow : Window, ICheckinWindow
{
    /// <summary>
    /// The file lives under the per-user local application data folder, and the path is rebuilt on
    /// every access.
    /// </summary>
    static string ProgressPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlvaTo", "checkin", "progress.json");

    /// <summary>
    /// Builds a fresh store on the same path and clears it. IO and access errors are swallowed, so
    /// the consent-revocation branch and other callers go on even when the file is locked or
    /// missing.
    /// </summary>
    public static void ClearSavedProgress()
    {
        try { new CheckinProgressStore(ProgressPath).Clear(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stays null until BindCheckin runs; SaveCheckinProgress does nothing while it is null.
    /// </summary>
    CheckinProgressStore? _savedProgress;
    /// <summary>
    /// Metrics loaded from disk. BuildCheckinMetrics starts from these, filtered by the current
    /// consent, and then overwrites them with anything measured freshly in this window.
    /// </summary>
    IReadOnlyList<CheckinCalibrationMetric> _restoredMetrics = Array.Empty<CheckinCalibrationMetric>();
    /// <summary>
    /// When set, a successful camera probe jumps straight to this step instead of the photo step.
    /// It is filled from the restore route and consumed on use.
    /// </summary>
    CheckinStep? _resumeAfterCamera;
    /// <summary>
    /// When set, leaving the photo step goes here instead of to the next step in order.
    /// RecoverMissingPhoto sets it to ScreenShare so that a retaken photo returns straight to
    /// submission.
    /// </summary>
    CheckinStep? _resumeAfterGreeting;
    /// <summary>
    /// Once set, BuildCheckinMetrics returns this array unchanged, typing and pen input stop being
    /// collected, and Back is refused. It is set from a saved "screenshare" or "done" step, or at
    /// the first submission attempt.
    /// </summary>
    CheckinCalibrationMetric[]? _frozenMetrics;
    /// <summary>
    /// Set only when a voice collection run ends with enough recent, evenly spread samples; it lets
    /// the voice button act as "next".
    /// </summary>
    bool _voiceMeasurementCompleted;
    bool _micAnalysisAllowed;
    bool _behaviorAnalysisAllowed;
    /// <summary>
    /// Holds "pending" until the voice step has observed the microphone's availability.
    /// </summary>
    string _observedMicrophonePermission = "pending";
    /// <summary>
    /// All-false until the service reports a consent. ApplySensorConsentStatus compares each new
    /// consent against this one to detect revocation.
    /// </summary>
    AlvaTo.Common.Bridge.Consent _lastSensorConsent = new(false, false, false, false, false, false);
    /// <summary>
    /// Gates Next, photo capture, camera retry, voice checks and progress saving.
    /// RestoreCheckinAsync raises it, a confirmed consent event can raise it, and a revocation
    /// lowers it.
    /// </summary>
    bool _bindingReady;
    /// <summary>
    /// Set when the restore query has finished, even if it failed; a consent event can only raise
    /// readiness after this.
    /// </summary>
    bool _restoreFinished;
    bool _restoredCompleted;
    bool _photoAlreadyAccepted;
    /// <summary>
    /// True while RunScreenShareStepAsync is awaiting the service. It blocks Next, Back and
    /// consent-driven re-renders so that the in-flight submission is not disturbed.
    /// </summary>
    bool _checkinOperation;
    /// <summary>
    /// Fixed at the first submission attempt and then saved and reused, so retries and resumed
    /// sessions submit the same calibration time.
    /// </summary>
    DateTimeOffset? _calibratedAt;
    /// <summary>
    /// Cursor passed by reference to TryReadSample, so each voice sample is read once across timer
    /// ticks.
    /// </summary>
    long _lastVoiceSequence;

    public string SessionId { get; private set; } = string.Empty;
    public string ClientId { get; private set; } = string.Empty;
    /// <summary>
    /// Captured at construction. EnsureCurrentInputBinding compares it with the live binding to
    /// detect a device change.
    /// </summary>
    string DeviceId { get; set; } = AlvaTo.SignalRuntime.Sensors.Tier2.CheckinInputDeviceBinding.GetCurrent();
    public bool ScreenShareSenderStarted { get; private set; }
    public CheckinSubmissionResult? SubmissionResult { get; private set; }

    public event EventHandler? CheckinCompleted;

    /// <summary>
    /// Returns true when the device binding is unchanged. Otherwise it adopts the new id, discards
    /// every measurement, restored metric and resume target, stops the microphone, and sends the
    /// flow back to the Name step, returning false so the caller aborts. This keeps values measured
    /// on one device out of a submission made with another.
    /// </summary>
    bool EnsureCurrentInputBinding()
    {
        var current = AlvaTo.SignalRuntime.Sensors.Tier2.CheckinInputDeviceBinding.GetCurrent();
        if (current == DeviceId) return true;
        DeviceId = current;
        _frozenMetrics = null; _restoredMetrics = Array.Empty<CheckinCalibrationMetric>();
        _typing.ClearAll(); _voiceSamples.Clear(); _voiceSpectrumSamples.Clear(); _stylusSamples.Clear();
        _voiceMeasurementCompleted = false; _calibratedAt = null; _restoredCompleted = false;
        _resumeAfterCamera = null; _resumeAfterGreeting = null; _step = CheckinStep.Name;
        _voice.StopAsync();
        PrepareInputStep(); Render();
        BodyText.Text = "입력 장치가 바뀌었습니다. 현재 장치로 준비 정보를 다시 확인해 주세요.";
        return false;
    }

    /// <summary>
    /// Must run before the flow can progress. Next stays disabled and _bindingReady stays false
    /// until the fire-and-forget restore completes and calls Render.
    /// </summary>
    public void BindCheckin(AlvaTo.Common.Ipc.IPipeClient pipe, string sessionId, string clientId)
    {
        SessionId = sessionId; ClientId = clientId;
        _checkinPort = new IpcCheckinPort(pipe, sessionId, clientId);
        _savedProgress = new CheckinProgressStore(ProgressPath);
        NextButton.IsEnabled = false;
        _ = RestoreCheckinAsync(pipe);
    }

    /// <summary>
    /// Asks the service for check-in status with a 10-second timeout, applies the consent flags it
    /// returns, and, when allowed, resumes from saved progress by setting the metrics, resume
    /// targets and entry step. Whatever the outcome, the closing lines mark the window ready unless
    /// it has already closed.
    /// </summary>
    async System.Threading.Tasks.Task RestoreCheckinAsync(AlvaTo.Common.Ipc.IPipeClient pipe)
    {
        try
        {
            var state = await pipe.SendCommandAsync<JsonElement>(
                "proctoring.checkin.status",
                new { sessionId = SessionId },
                TimeSpan.FromSeconds(10),
                _checkinLifetime.Token);
            // True only when the status is an object whose sessionId and clientId both equal this
            // window's. It gates the mic, behaviour and photo flags and the loading of saved
            // progress, so a status for another session leaves them all false.
            var consented = state.ValueKind == JsonValueKind.Object
                && state.TryGetProperty("sessionId", out var activeSession)
                && activeSession.GetString() == SessionId
                && state.TryGetProperty("clientId", out var activeClient)
                && activeClient.GetString() == ClientId;
            // When the policy refuses the restore, the window closes through the controller path,
            // which passes the close guard.
            if (!CheckinRestorePolicy.CanRestore(state, SessionId, ClientId))
            {
                CloseByController();
                return;
            }
            // A flag counts as allowed only when it is the JSON literal true; a missing property,
            // false or any other value leaves it off.
            _micAnalysisAllowed = consented
                && state.TryGetProperty("micAnalysis", out var micEnabled)
                && micEnabled.ValueKind == JsonValueKind.True;
            _behaviorAnalysisAllowed = consented
                && state.TryGetProperty("behaviorReporting", out var behaviorEnabled)
                && behaviorEnabled.ValueKind == JsonValueKind.True;
            // Deserialised with camel-case names. If the result is null, the previous consent is
            // kept.
            if (state.TryGetProperty("sensorConsent", out var sensorConsent))
                _lastSensorConsent = JsonSerializer.Deserialize<AlvaTo.Common.Bridge.Consent>(
                    sensorConsent.GetRawText(), AlvaTo.Common.Ipc.RpcEnvelopeExtensions.CamelCaseOptions)
                    ?? _lastSensorConsent;
            _photoAlreadyAccepted = consented
                && state.TryGetProperty("photoAccepted", out var acceptedPhoto)
                && acceptedPhoto.ValueKind == JsonValueKind.True;

            // Saved progress is looked up only for a matching session, and Load is given the
            // session, client and device ids.
            var restored = consented ? _savedProgress?.Load(SessionId, ClientId, DeviceId) : null;
            if (restored is not null)
            {
                // ApplyConsent can drop metrics that the current consent no longer allows. If the
                // count shrank, the filtered copy is written back so the file stops holding them.
                // For example, five saved metrics including two voice ones with mic analysis now
                // off leave three, and those three are saved.
                var policyFiltered = CheckinRestorePolicy.ApplyConsent(restored, _micAnalysisAllowed, _behaviorAnalysisAllowed);
                if (policyFiltered.Metrics.Count != restored.Metrics.Count) _savedProgress?.Save(policyFiltered);
                restored = policyFiltered;
                _restoredMetrics = restored.Metrics;
                _calibratedAt = restored.CalibratedAt;
                _restoredCompleted = restored.Completed;
                // A saved final step ("screenshare" or "done") freezes the metrics, so a resumed
                // submission sends exactly what was saved and Back stays blocked.
                if (restored.Step is "screenshare" or "done")
                    _frozenMetrics = restored.Metrics.ToArray();
                // The policy picks the entry step and the two resume targets from the saved step
                // and from whether the service already holds the photo.
                var route = CheckinRestorePolicy.GetResumeRoute(restored, _photoAlreadyAccepted);
                _resumeAfterCamera = route.AfterCamera;
                _resumeAfterGreeting = route.AfterPhoto;
                _step = route.EntryStep;
            }
        }
        catch (OperationCanceledException) when (_checkinLifetime.IsCancellationRequested) { return; }
        catch (Exception e) when (e is not OperationCanceledException)
        { _logger.Warning("체크인 복구 조회 실패: {ErrorType}", e.GetType().Name); }
        // After the window has closed, nothing more is touched. Otherwise a failed query still
        // marks restore finished and the binding ready, so the flow starts from its default step.
        if (_checkinLifetime.IsCancellationRequested) return;
        _restoreFinished = true;
        _bindingReady = true;
        Render();
    }

    /// <summary>
    /// Handles both the status reply and consent events. A revoked flag closes the window and
    /// erases saved progress; other changes update the analysis flags and may re-render the current
    /// sensor step.
    /// </summary>
    public void ApplySensorConsentStatus(JsonElement status)
    {
        if (_checkinLifetime.IsCancellationRequested || status.ValueKind != JsonValueKind.Object) return;
        // The photo flag is taken only when the payload carries string ids matching this session
        // and client.
        if (status.TryGetProperty("sessionId", out var activeSession) && activeSession.ValueKind == JsonValueKind.String
            && activeSession.GetString() == SessionId
            && status.TryGetProperty("clientId", out var activeClient) && activeClient.ValueKind == JsonValueKind.String
            && activeClient.GetString() == ClientId && status.TryGetProperty("photoAccepted", out var acceptedPhoto))
            _photoAlreadyAccepted = acceptedPhoto.ValueKind == JsonValueKind.True;
        // status는 {"sensorConsent": …} 래퍼, consent 이벤트는 평탄화된 동일 스키마다 — 둘 다 받는다.
        var consentElement = status.TryGetProperty("sensorConsent", out var wrapped) ? wrapped : status;
        // A payload without cameraAnalysis is ignored rather than read as every flag being off.
        if (consentElement.ValueKind != JsonValueKind.Object || !consentElement.TryGetProperty("cameraAnalysis", out _)) return;
        var next = JsonSerializer.Deserialize<AlvaTo.Common.Bridge.Consent>(
            consentElement.GetRawText(), AlvaTo.Common.Ipc.RpcEnvelopeExtensions.CamelCaseOptions);
        if (next is null) return;
        var previous = _lastSensorConsent;
        // Revocation means any of the six flags went from true to false; newly granted flags never
        // count. For example, MicAnalysis true before and false now makes this true even if
        // everything else was granted.
        var revoked = (previous.CameraAnalysis && !next.CameraAnalysis)
            || (previous.MicAnalysis && !next.MicAnalysis)
            || (previous.BehaviorReporting && !next.BehaviorReporting)
            || (previous.CameraStream && !next.CameraStream)
            || (previous.MicStream && !next.MicStream)
            || (previous.SensorRawUpload && !next.SensorRawUpload);
        // The new consent is adopted before branching, so the two analysis flags follow it even
        // when nothing was revoked.
        _lastSensorConsent = next;
        _micAnalysisAllowed = next.MicAnalysis;
        _behaviorAnalysisAllowed = next.BehaviorReporting;
        // Stops the timer, preview and microphone, discards every collected sample and the photo,
        // erases saved progress, and closes through the controller path.
        if (revoked)
        {
            _bindingReady = false; StopStepTimer(); _voiceSamples.Clear(); _voiceSpectrumSamples.Clear();
            _typing.ClearAll(); _stylusSamples.Clear(); _voiceMeasurementCompleted = false; _greetingShot = null;
            StopPreview(); _voice.StopAsync(); NextButton.IsEnabled = false;
            ClearSavedProgress(); CloseByController(); return;
        }
        // Readiness is raised only when the event explicitly confirms consent and restore has
        // finished. It is never lowered here except by the revocation branch above.
        if (_restoreFinished && status.TryGetProperty("consentConfirmed", out var confirmed) && confirmed.ValueKind == JsonValueKind.True)
            _bindingReady = true;
        // Re-renders only when no submission is in flight and the policy says the change affects
        // the current step, so panels are not redrawn mid-submission.
        if (!_checkinOperation && CheckinGatePolicy.ShouldRefreshSensorStep(_step, previous, next)) Render();
    }

    /// <summary>
    /// Step name written to the progress file. Both camera-refusal steps are saved as "done", and
    /// other steps use their lowercase enum name, for example Voice becomes "voice". Restore looks
    /// for "screenshare" and "done".
    /// </summary>
    static string StepId(CheckinStep step) => step switch
    {
        CheckinStep.CameraWait => "camera-wait",
        CheckinStep.ScreenShare => "screenshare",
        CheckinStep.CameraDenied or CheckinStep.CameraLater => "done",
        _ => step.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Returns the frozen array once it is set. Otherwise it builds a map keyed by channel and
    /// metric name, so later entries replace earlier ones: restored metrics first, where voice
    /// needs mic consent and every other channel needs behaviour consent, then fresh typing, voice
    /// and pen values. For example, a restored keyboard interval metric is replaced by the one
    /// measured in this window.
    /// </summary>
    CheckinCalibrationMetric[] BuildCheckinMetrics()
    {
        if (_frozenMetrics is not null) return _frozenMetrics;
        var metrics = _restoredMetrics
            .Where(m => m.Channel == "voice" ? _micAnalysisAllowed : _behaviorAnalysisAllowed)
            .ToDictionary(x => (x.Channel, x.MetricName));
        // CollectedMetrics yields at most one typing metric, and it is written under the fixed
        // keyboard key.
        foreach (var metric in _behaviorAnalysisAllowed ? CollectedMetrics : Array.Empty<BaselineMetric>())
            metrics[("keyboard", "inter_key_interval")] = new CheckinCalibrationMetric(
                "keyboard", "inter_key_interval", "ms", metric.Median, metric.Mad, metric.SampleCount);
        // With fewer than 10 spectrum readings, no fresh voice metric is built, and a restored
        // voice metric, if any, stays.
        if (_micAnalysisAllowed && _voiceSpectrumSamples.Count >= 10)
            AddAverage("voice", "voice_rms", "byte_frequency_rms", _voiceSpectrumSamples);
        if (_behaviorAnalysisAllowed)
        {
            // Pressure and speed come from the same sample list; an empty list adds nothing,
            // because AddAverage returns early.
            AddAverage("stylus", "stylus_pressure", "normalized_pressure", _stylusSamples.Select(x => x.Pressure).ToArray());
            AddAverage("stylus", "stylus_speed", "px/ms", _stylusSamples.Select(x => x.Velocity).ToArray());
        }
        return metrics.Values.ToArray();

        // Builds median, MAD and count through BaselineStatistics and stores them under the
        // channel and name, replacing any restored entry.
        void AddAverage(string channel, string name, string unit, IReadOnlyList<double> samples)
        {
            if (samples.Count == 0) return;
            var stats = BaselineStatistics.Build(name, samples);
            metrics[(channel, name)] = new(channel, name, unit, stats.Median, stats.Mad, stats.SampleCount);
        }
    }

    /// <summary>
    /// Does nothing before the binding is ready or when there is no store. Otherwise it writes a
    /// snapshot with the step id, the completed flag, the photo flag, the calibration time (the
    /// current time if none is fixed yet, without storing it) and the current metrics. IO, access
    /// and argument errors are logged, not thrown, so a failed save never interrupts the UI.
    /// </summary>
    void SaveCheckinProgress(bool completed = false)
    {
        if (!_bindingReady || _savedProgress is null) return;
        try
        {
            _savedProgress.Save(new(SessionId, ClientId, DeviceId, "independent-checkin-v1",
                StepId(_step), completed, _photoAlreadyAccepted, _calibratedAt ?? DateTimeOffset.UtcNow, BuildCheckinMetrics()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.Warning("체크인 진행 저장 실패: {ErrorType}", e.GetType().Name);
        }
    }

    // ── 마지막 단계: 화면 공유 시작 ──

    void EnterScreenShareStep()
    {
        // Reached from Render; any step timer left by the previous step stops here.
        StopStepTimer();
        HideStepPanels();
        StepPanel.Visibility = Visibility.Visible;
        TitleText.Text = "마지막으로 화면만 공유해 주세요";
        // The text and button label reflect whether the sender has already started, so re-entering
        // after a retry shows the right action.
        BodyText.Text = ScreenShareSenderStarted
            ? "화면 공유가 시작되었습니다. 준비를 마칠게요."
            : "시험 중 화면이 선생님께 공유됩니다. 시작 버튼을 눌러 주세요.";
        SimulatedBadge.Visibility = Visibility.Collapsed;
        InputPanel.Visibility = Visibility.Collapsed;
        // Back is offered only when the session did not restore as completed and the metrics are
        // not frozen; OnBackClick checks the frozen metrics again.
        BackButton.IsEnabled = !_restoredCompleted && _frozenMetrics is null;
        NextButton.Content = ScreenShareSenderStarted ? "준비 완료" : "화면 공유 시작";
        // Enabled only when ready and no submission is in flight.
        NextButton.IsEnabled = _bindingReady && !_checkinOperation;
    }

    /// <summary>
    /// Starts screen sharing if needed, confirms that it is running, makes sure a photo is either
    /// already accepted or captured, submits the metrics and photo, and then rechecks sharing and
    /// the photo before moving to Meditation. Any failure leaves the flow on this step with a
    /// message and a retry button. A device change detected at entry resets the flow instead.
    /// </summary>
    async System.Threading.Tasks.Task RunScreenShareStepAsync()
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested || _checkinPort is null || _checkinOperation || !EnsureCurrentInputBinding()) return;
        // Set before the first await so that a second click cannot start a parallel run; the
        // finally block clears it.
        _checkinOperation = true;
        BackButton.IsEnabled = false;
        NextButton.IsEnabled = false;
        try
        {
            // The sender is started only once; a retry after a later failure goes straight to the
            // status check.
            if (!ScreenShareSenderStarted)
            {
                BodyText.Text = "화면 공유를 시작하고 있어요. 잠시만 기다려 주세요.";
                var start = await _checkinPort.StartScreenShareAsync(_checkinLifetime.Token)
                    .ConfigureAwait(true);
                // After every await, the run stops if the window closed or the step changed
                // meanwhile, for example through a device reset or a photo recovery.
                if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
                ScreenShareSenderStarted = start.Ready;
                if (!start.Ready)
                {
                    BodyText.Text = "화면 공유를 시작하지 못했습니다. 연결을 확인하고 다시 눌러 주세요.";
                    return;
                }
            }
            // The status is queried even right after a successful start, and its Ready value
            // overwrites the started flag.
            var screenShare = await _checkinPort.GetScreenShareStatusAsync(_checkinLifetime.Token)
                .ConfigureAwait(true);
            if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
            ScreenShareSenderStarted = screenShare.Ready;
            if (!screenShare.Ready)
            {
                BodyText.Text = "화면 공유가 중단되었습니다. 다시 시작해 주세요.";
                return;
            }

            // Asks the service whether it already holds the photo. When it does not and no local
            // photo exists, RecoverMissingPhoto sends the student back to the photo step and this
            // run ends.
            _photoAlreadyAccepted = await _checkinPort.HasAcceptedPhotoAsync(_checkinLifetime.Token)
                .ConfigureAwait(true);
            if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
            if (RecoverMissingPhoto()) return;

            // Both values are fixed at the first attempt and saved before sending, so every retry
            // submits the same calibration time and metrics.
            _calibratedAt ??= DateTimeOffset.UtcNow;
            _frozenMetrics ??= BuildCheckinMetrics();
            SaveCheckinProgress();
            // The local photo is encoded only when the service has not accepted one yet; otherwise
            // null is sent.
            var photoBase64 = _photoAlreadyAccepted ? null : EncodePhoto();
            // BuildCheckinMetrics returns _frozenMetrics at this point, the same array just saved.
            var result = await _checkinPort.SubmitAsync(new CheckinSubmission(
                    SessionId,
                    ClientId,
                    DeviceId,
                    _calibratedAt.Value,
                    BuildCheckinMetrics(),
                    photoBase64),
                _checkinLifetime.Token)
                .ConfigureAwait(true);
            if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
            // On a rejected photo, acceptance is checked again. If a photo is still missing and
            // none is held locally, the flow goes back for a new one; otherwise the student stays
            // here to retry.
            if (!result.PhotoOk)
            {
                _photoAlreadyAccepted = await _checkinPort.HasAcceptedPhotoAsync(_checkinLifetime.Token)
                    .ConfigureAwait(true);
                if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
                if (RecoverMissingPhoto()) return;
                BodyText.Text = "본인 확인 사진을 전송하지 못했습니다. 다시 시도해 주세요.";
                return;
            }
            // From here on the photo counts as accepted and the local copy is released.
            _photoAlreadyAccepted = true;
            _greetingShot = null;
            // A device change after submission resets the flow to the Name step.
            if (!EnsureCurrentInputBinding()) return;
            // When the result calls for remeasurement, every measurement is discarded, but the
            // photo stays marked as accepted, so the flow returns to Name without asking for a new
            // photo.
            if (CheckinSubmissionRecoveryPolicy.RequiresRemeasurement(result))
            {
                _frozenMetrics = null; _restoredMetrics = Array.Empty<CheckinCalibrationMetric>();
                _typing.ClearAll(); _voiceSamples.Clear(); _voiceSpectrumSamples.Clear(); _stylusSamples.Clear();
                _voiceMeasurementCompleted = false; _calibratedAt = null; _restoredCompleted = false;
                _photoAlreadyAccepted = true; _greetingShot = null;
                _step = CheckinStep.Name;
                PrepareInputStep();
                Render();
                BodyText.Text = "장치 측정값을 다시 확인해 주세요. 본인 확인 사진은 전송되었습니다.";
                return;
            }
            // Sharing and photo acceptance are confirmed once more after submission, so completion
            // is never recorded while either has dropped.
            screenShare = await _checkinPort.GetScreenShareStatusAsync(_checkinLifetime.Token)
                .ConfigureAwait(true);
            if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare) return;
            ScreenShareSenderStarted = screenShare.Ready;
            if (!ScreenShareSenderStarted)
            {
                BodyText.Text = "화면 공유가 중단되었습니다. 다시 시작해 주세요.";
                return;
            }
            _photoAlreadyAccepted = await _checkinPort.HasAcceptedPhotoAsync(_checkinLifetime.Token)
                .ConfigureAwait(true);
            if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.ScreenShare
                || RecoverMissingPhoto()) return;

            // The stored result is what ReportCompletionOnce checks for PhotoOk. Progress is saved
            // as completed, and Render then enters the meditation screen, which reports
            // completion.
            SubmissionResult = result;
            _greetingShot = null;
            // 체크인 제출 뒤 명상 단계로 진행한다. 완료 보고는 명상 화면 진입 때 보낸다.
            _step = CheckinStep.Meditation;
            SaveCheckinProgress(true);
            Render();
        }
        catch (OperationCanceledException) when (_checkinLifetime.IsCancellationRequested) { return; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            BodyText.Text = "준비 정보를 확인하지 못했습니다. 연결을 확인하고 다시 눌러 주세요.";
            _logger.Warning("체크인 제출 실패: {ErrorType}", e.GetType().Name);
        }
        finally
        {
            // Buttons are restored only when the run ended while still on this step; any other
            // step has already rendered its own buttons.
            _checkinOperation = false;
            if (!_checkinLifetime.IsCancellationRequested && _step == CheckinStep.ScreenShare)
            {
                NextButton.IsEnabled = true;
                NextButton.Content = ScreenShareSenderStarted ? "준비 완료 다시 시도" : "화면 공유 다시 시작";
            }
        }
    }

    /// <summary>
    /// Returns true after rerouting to the photo step with ScreenShare as the resume target, so
    /// that a new photo leads straight back to submission. The policy decides from whether the
    /// service holds a photo and whether a local one exists.
    /// </summary>
    bool RecoverMissingPhoto()
    {
        if (!CheckinSubmissionRecoveryPolicy.RequiresPhotoCapture(
                _photoAlreadyAccepted, _greetingShot is not null)) return false;
        _resumeAfterGreeting = CheckinStep.ScreenShare;
        _step = CheckinStep.Greeting;
        Render();
        BodyText.Text = "본인 확인 사진을 다시 찍어 주세요. 완료한 측정 정보는 유지됩니다.";
        return true;
    }

    /// <summary>
    /// Encodes the captured photo as a base64 JPEG at quality 75, scaled so that its longer side is
    /// at most 640 pixels and never enlarged. For example, 1280×720 gives a scale of 0.5 and a
    /// 640×360 image, while 480×360 keeps a scale of 1.0 and is encoded as is.
    /// </summary>
    string? EncodePhoto()
    {
        if (_greetingShot is null) return null;
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 75 };
        var scale = Math.Min(1.0, 640.0 / Math.Max(_greetingShot.PixelWidth, _greetingShot.PixelHeight));
        var frame = scale >= 1.0 ? (System.Windows.Media.Imaging.BitmapSource)_greetingShot
            : new System.Windows.Media.Imaging.TransformedBitmap(_greetingShot, new ScaleTransform(scale, scale));
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Cancelled and disposed when the window closes. Every async path passes its token or checks
    /// it after awaiting.
    /// </summary>
    private readonly CancellationTokenSource _checkinLifetime = new();
    private readonly ILogger _logger;
    private readonly IMonitorCountSource _monitors;
    private readonly IGazeCalibrationPort? _gazeCalibration;
    private readonly AlvaTo.Common.Ipc.IHeadNeutralCalibrationPort? _headNeutral;
    private bool _allowClose;   // 컨트롤러 종료 경로에서만 true — 학생은 닫을 수 없다
    private bool _closeBlockLogged; // 닫기 시도 로그는 1건만 남긴다
    private bool _displayRetried; // "다시 확인"을 한 번이라도 눌렀는지 — 화면 점검 판정에 넘긴다.

    /// <summary>
    /// Replaced in the constructor by the first step of _order.
    /// </summary>
    private CheckinStep _step = CheckinFlowPolicy.First;
    /// <summary>
    /// Stays Fallback until EvaluateDisplayIfNeeded runs on the Display step.
    /// </summary>
    private DisplayCheckOutcome _displayOutcome = DisplayCheckOutcome.Fallback;
    private readonly TypingSessionCollector _typing = new();
    /// <summary>
    /// Started at construction; keystroke times passed to the collector are milliseconds since
    /// then.
    /// </summary>
    private readonly Stopwatch _typingClock = Stopwatch.StartNew();
    /// <summary>
    /// Built once. Next, Back, progress and completion all use it, except the gaze continue button,
    /// which calls CheckinFlowPolicy.Next.
    /// </summary>
    private readonly IReadOnlyList<CheckinStep> _order = CheckinFlowPolicy.BuildOrder(false);
    /// <summary>
    /// Restarted by StartStepTimer and reset by StopStepTimer. The pen auto-advance, the voice
    /// duration and the photo stall check read it as time spent in the current timed phase.
    /// </summary>
    private readonly Stopwatch _stepClock = new();

    // 카메라·마이크 관측 포트.
    private readonly Win32CameraReadinessPort _camera;
    private readonly Win32VoiceLevelPort _voice;
    private readonly CameraPreviewSource _preview;
    private WriteableBitmap? _previewBitmap;  // 미리보기·완료 사진이 같이 본다 — 한 스트림, 한 비트맵.
    private WriteableBitmap? _greetingShot;   // 촬영한 본인 확인 사진.
    /// <summary>
    /// Yields one typing metric once at least one keystroke sample exists, otherwise nothing.
    /// </summary>
    internal IReadOnlyCollection<AlvaTo.Student.UI.Checkin.Typing.BaselineMetric> CollectedMetrics =>
        _typing.SampleCount >= 1 ? new[] { _typing.BuildMetric() } : Array.Empty<AlvaTo.Student.UI.Checkin.Typing.BaselineMetric>();
    /// <summary>
    /// Incremented by each camera probe. Probe completions and queued frames compare against it, so
    /// anything from an earlier probe is ignored.
    /// </summary>
    int _cameraPreparationGeneration;
    /// <summary>
    /// Zero means no frame since the preview last started, which makes PreviewFrameAge null.
    /// </summary>
    long _lastPreviewFrameAt;

    // 머리 정면 안착 단계의 측정 수명.
    AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepLifetime? _headPoseEntry;

    // 단계별 타이머 — 체크인 창이 떠 있는 동안만 돈다(창이 닫히면 정리됨).
    DispatcherTimer? _stepTimer;
    /// <summary>
    /// Cursor for TryReadSpectrum, reset to 0 at each voice run.
    /// </summary>
    long _lastSpectrumSequence;
    /// <summary>
    /// Level samples from the current voice run; completion requires at least 10.
    /// </summary>
    readonly List<double> _voiceSamples = new();
    /// <summary>
    /// Spectrum readings; at least 10 are needed for a voice metric.
    /// </summary>
    readonly List<double> _voiceSpectrumSamples = new();
    readonly List<AlvaTo.Student.UI.Checkin.Stylus.StylusSample> _stylusSamples = new();
    readonly Stopwatch _stylusClock = Stopwatch.StartNew();
    /// <summary>
    /// Previous pen point and time, used to turn the next move into a speed.
    /// </summary>
    Point? _lastStylusPoint;
    double _lastStylusMs;

    // 명상 사이클(영상 → 호흡) — 체크인 창 하나의 흐름에 덧붙이고, 창 닫기 방지도 그대로 따른다.
    DispatcherTimer? _breathingTimer;
    /// <summary>
    /// Breathing storyboard, stopped on window close.
    /// </summary>
    Storyboard? _breathingLoop;
    /// <summary>
    /// Measures breathing time; while it runs, StartBreathing does not start a second cycle.
    /// </summary>
    readonly Stopwatch _breathingClock = new();
    MeditationPhase _meditationPhase = MeditationPhase.Breathing;
    /// <summary>
    /// Keeps EnterMeditation's one-time setup from running again on later renders.
    /// </summary>
    bool _meditationEntered;
    /// <summary>
    /// Once set, completion is never reported again and the close guard lets the window close.
    /// </summary>
    bool _completionReported;
    /// <summary>
    /// When the controller supplies a retry action, the close button runs it instead of closing.
    /// </summary>
    Action? _completionRetry;

    // 시선 보정 상태.
    DispatcherTimer? _gazePollTimer;
    /// <summary>
    /// A new source per gaze attempt. Continuations compare it by reference, so results from a
    /// cancelled attempt are dropped.
    /// </summary>
    CancellationTokenSource? _gazeCts;
    GazeCalibrationProgress? _gazeProgress;
    /// <summary>
    /// Keeps re-renders of the gaze step from restarting a calibration already under way.
    /// </summary>
    bool _gazeStarted;
    /// <summary>
    /// Skips a poll tick while the previous status request is still awaiting.
    /// </summary>
    bool _gazePollInFlight;
    bool _gazeTargetAckInFlight;
    /// <summary>
    /// Stops Back, Retry and Continue from overlapping while one is awaiting the service.
    /// </summary>
    bool _gazeNavigationInFlight;

    /// <summary>
    /// Each shorter constructor forwards to the full one, filling in the global logger, the Win32
    /// monitor source and null for the calibration ports.
    /// </summary>
    public CheckinWindow() : this(Log.Logger, new Win32MonitorCountSource())
    {
    }

    public CheckinWindow(ILogger logger) : this(logger, new Win32MonitorCountSource())
    {
    }

    public CheckinWindow(ILogger logger, IMonitorCountSource monitors)
        : this(logger, monitors, null)
    {
    }

    public CheckinWindow(ILogger logger, IMonitorCountSource monitors,
        IGazeCalibrationPort? gazeCalibration)
        : this(logger, monitors, gazeCalibration, null)
    {
    }

    /// <summary>
    /// InitializeComponent runs before anything touches controls. The closing guard and cleanup are
    /// hooked before the first Render, and that Render's progress save does nothing because no
    /// store exists until BindCheckin.
    /// </summary>
    public CheckinWindow(ILogger logger, IMonitorCountSource monitors,
        IGazeCalibrationPort? gazeCalibration,
        AlvaTo.Common.Ipc.IHeadNeutralCalibrationPort? headNeutral)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(monitors);
        InitializeComponent();
        _logger = logger.ForContext<CheckinWindow>();
        _monitors = monitors;
        _gazeCalibration = gazeCalibration;
        _headNeutral = headNeutral;
        _camera = new Win32CameraReadinessPort(new MediaFoundationCameraProbe(logger));
        _voice = new Win32VoiceLevelPort(logger);
        _preview = new CameraPreviewSource(logger);
        _step = CheckinFlowPolicy.FirstOf(_order);
        Closing += OnClosingGuard;
        Closed += OnClosedCleanup;
        // 모니터 판정은 창 생성 때 한 번 한다. 판정 결과로 창을 닫지 않고, 진행은 CanAdvance가 막는다.
        EvaluateDisplayIfNeeded();
        Render();
    }

    /// <summary>현재 체크인 단계.</summary>
    internal CheckinStep CurrentStep => _step;

    /// <summary>관측된 카메라 권한 상태.</summary>
    public string CameraPermissionState => CameraGuidancePolicy.ToPermissionState(_camera.Last);

    /// <summary>마이크 단계에서 관측된 마이크 권한 상태(카메라와 같은 분류를 재사용한다).</summary>
    public string MicrophonePermissionState => _observedMicrophonePermission;

    /// <summary>컨트롤러 전용 종료 경로 — 체크인 완료/취소 보고 뒤 창을 닫을 때만 쓴다.
    /// 일반 Close() 호출은 OnClosingGuard에서 학생의 닫기로 보고 막힌다.</summary>
    public void CloseByController()
    {
        // The flag must be set before Close, which the guard lets through when it sees it.
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Cancels every close until the controller path or a reported completion allows it, and logs
    /// only the first blocked attempt.
    /// </summary>
    void OnClosingGuard(object? sender, CancelEventArgs e)
    {
        // 완료 보고 이후에는 체크인이 진행 중이 아니므로 닫기를 막지 않는다.
        if (_allowClose || _completionReported) return;
        e.Cancel = true;
        if (!_closeBlockLogged)
        {
            _closeBlockLogged = true;
            _logger.Information("체크인 중 창 닫기 시도 차단");
        }
    }

    // ── 타이핑 steps ──

    private void OnInputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // 행동 분석 동의가 있고 측정값이 고정되지 않았을 때만 키 입력 간격을 수집한다.
        if (_behaviorAnalysisAllowed && _frozenMetrics is null) _typing.AddKeystroke(_typingClock.Elapsed.TotalMilliseconds);
        UpdatePlaceholders();
        RenderTypingStrip();
        UpdateAdvanceState();
    }

    /// <summary>상단 따라쓰기 띠 — 입력한 글자가 맞으면 성공색, 틀리면 오류색, 아직 입력 전이면 흐린색으로 보여 준다.</summary>
    void RenderTypingStrip()
    {
        // The strip appears only on the Typing step and is hidden for every other step.
        if (_step != CheckinStep.Typing)
        {
            TypingStrip.Visibility = Visibility.Collapsed;
            return;
        }
        TypingStrip.Visibility = Visibility.Visible;
        const string expected = CheckinInputPolicy.TypingPrompt;
        var typed = PrimaryInput.Text ?? "";
        // Character blocks are rebuilt only when the count differs from the prompt length, which
        // in practice means the first time. Spaces become non-breaking spaces so they keep their
        // width.
        if (TypingChars.Children.Count != expected.Length)
        {
            TypingChars.Children.Clear();
            foreach (var ch in expected)
                TypingChars.Children.Add(new TextBlock { Text = ch == ' ' ? "\u00A0" : ch.ToString(), FontSize = 22, Margin = new Thickness(1, 0, 1, 0) });
        }
        // Each prompt character is coloured by position. With prompt "ab", typing "ax" shows a as
        // success and b as error, while typing "a" leaves b muted; characters typed beyond the
        // prompt's length are ignored.
        for (var i = 0; i < expected.Length; i++)
        {
            var tb = (TextBlock)TypingChars.Children[i];
            tb.Foreground = (Brush)FindResource(
                i >= typed.Length ? "CheckinMuted" : typed[i] == expected[i] ? "CheckinSuccess" : "CheckinError");
        }
    }

    void UpdatePlaceholders()
    {
        // Each placeholder shows only while its box is empty.
        PrimaryPlaceholder.Visibility = string.IsNullOrEmpty(PrimaryInput.Text) ? Visibility.Visible : Visibility.Collapsed;
        SecondaryPlaceholder.Visibility = string.IsNullOrEmpty(SecondaryInput.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 단계 흐름: 입력 검증, 이동, 패널 전환 ──

    void OnNextClick(object sender, RoutedEventArgs e)
    {
        // Ignored before the binding is ready and while a submission is running.
        if (!_bindingReady || _checkinOperation) return;
        // On the screen-share step, Next starts the async submission instead of moving.
        if (_step == CheckinStep.ScreenShare)
        {
            _ = RunScreenShareStepAsync();
            return;
        }
        if (_step == CheckinStep.Display && !DisplayCheckPolicy.CanAdvance(_displayOutcome))
        {
            // 조건 미충족으로 막혀 있을 때 버튼은 "다시 확인" = 재검 요청이다. 재판정해서 충족되면
            // 같은 버튼이 "다음"으로 바뀌고, 여전히 미충족이면 "다시 확인"으로 남는다(창 닫기 없음).
            _displayRetried = true;
            EvaluateDisplayIfNeeded();
            Render();
            return;
        }
        // Invalid input refreshes the hint; the button is already disabled.
        if (!CheckinInputPolicy.CanAdvance(_step, PrimaryInput.Text, SecondaryInput.Text))
        {
            UpdateAdvanceState(); // 입력 힌트 갱신(버튼은 이미 비활성)
            return;
        }

        // Logs the running keystroke count when leaving a step that requires input.
        LogTypingProgressIfNeeded();
        // Leaving the photo step honours and consumes a resume target; otherwise the next step in
        // order is taken.
        var next = _step == CheckinStep.Greeting && _resumeAfterGreeting is { } resume
            ? resume
            : CheckinFlowPolicy.NextIn(_order, _step);
        if (_step == CheckinStep.Greeting) _resumeAfterGreeting = null;
        // Reaching the end reports completion, which ReportCompletionOnce further limits to an
        // accepted photo and started screen sharing; the step does not change.
        if (CheckinFlowPolicy.IsComplete(next))
        {
            // 사람이 끝까지 마쳤을 때만 완료를 보고한다.
            ReportCompletionOnce();
            return;
        }
        // Entering Display runs a fresh monitor check, and the input boxes are cleared before
        // rendering.
        _step = next;
        EvaluateDisplayIfNeeded();
        PrepareInputStep();
        Render();
    }

    void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Back is refused during a submission and once metrics are frozen, so frozen values cannot
        // be remeasured.
        if (_checkinOperation || _frozenMetrics is not null) return;
        _step = CheckinFlowPolicy.PreviousIn(_order, _step);
        EvaluateDisplayIfNeeded();
        PrepareInputStep();
        Render();
    }

    // ── 화면 확인 step: 모니터 열거 결과로 판정한다(이 단계 진입·재검에서만 실행한다) ──

    void EvaluateDisplayIfNeeded()
    {
        // Runs only on the Display step, so calls from navigation elsewhere do nothing.
        if (_step != CheckinStep.Display) return;
        int count;
        // A failing monitor enumeration is treated as zero monitors, so the policy judges it as
        // unverifiable rather than throwing.
        try { count = _monitors.GetMonitorCount(); }
        catch (Exception e) { _logger.Warning(e, "모니터 열거 실패 — 확인 불가로 처리"); count = 0; }
        // The retry flag is passed so that the policy can judge a repeated check differently from
        // the first.
        _displayOutcome = DisplayCheckPolicy.Evaluate(count, _displayRetried);
        _logger.Information("체크인 화면 점검 monitors={Count} retried={Retried} → {Outcome}", count, _displayRetried, _displayOutcome);
    }

    // ── 공통: 입력칸 준비 ──

    void PrepareInputStep()
    {
        // The collector's sequence is broken before the boxes are cleared. Clearing a non-empty
        // box raises TextChanged, which runs OnInputTextChanged.
        _typing.BreakSequence();
        PrimaryInput.Clear();
        SecondaryInput.Clear();
    }

    void LogTypingProgressIfNeeded()
    {
        // Logs only for steps that require input.
        if (!CheckinInputPolicy.RequiresInput(_step)) return;
        _logger.Information("체크인 타이핑 누적 step={Step} samples={Count}", _step, _typing.SampleCount);
    }

    // ── 진행 버튼 상태와 입력 안내 ──

    private void UpdateAdvanceState()
    {
        // A null hint means the input is acceptable; that single value drives the hint text, its
        // visibility and the Next button.
        var hint = CheckinInputPolicy.BlockedHint(_step, PrimaryInput.Text, SecondaryInput.Text);
        InputHint.Text = hint ?? "";
        InputHint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
        NextButton.IsEnabled = hint == null;
    }

    /// <summary>현재 step을 렌더한다 — 시작 시 한 번, 이후 단계가 바뀔 때마다 다시.</summary>
    void Render()
    {
        // Progress is saved on every render, except that after a restored completion it is saved
        // only on Meditation. It is marked completed only on Meditation with an accepted photo.
        if (!_restoredCompleted || _step == CheckinStep.Meditation)
            SaveCheckinProgress(_step == CheckinStep.Meditation && SubmissionResult?.PhotoOk == true);
        // Any step other than head pose disposes a running head-pose measurement.
        if (_step != CheckinStep.HeadPose) LeaveHeadPoseStep();
        // Builds the progress dots; for example, step 3 of 8 draws a wide third dot, with dots 1
        // to 3 in the brand colour and 4 to 8 in the border colour.
        var (current, total) = CheckinFlowPolicy.ProgressIn(_order, _step);
        ProgressText.Text = $"{current} / {total}";
        StepScrollViewer.ScrollToTop();
        ProgressDots.Children.Clear();
        for (int i = 1; i <= total; i++)
        {
            ProgressDots.Children.Add(new Border
            {
                Width = i == current ? 28 : 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(4, 0, 4, 0),
                Background = (Brush)FindResource(i <= current ? "CheckinBrand" : "CheckinBorder")
            });
        }

        // 명상 화면은 체크인 카드/진행도/뒤로·다음 버튼을 숨긴다.
        if (CheckinFlowPolicy.IsTerminalWait(_step))
        {
            HideStepPanels();
            EnterMeditation();
            return;
        }
        // Each sensor step has its own entry method, which manages its own panel and timer and
        // returns before the generic input layout below.
        if (_step == CheckinStep.CameraWait)
        {
            EnterCameraStep();
            return;
        }
        if (_step == CheckinStep.Gaze)
        {
            EnterGazeStep();
            return;
        }
        if (_step == CheckinStep.HeadPose)
        {
            EnterHeadPoseStep();
            return;
        }
        if (_step == CheckinStep.Voice)
        {
            EnterVoiceStep();
            return;
        }
        if (_step == CheckinStep.Stylus)
        {
            EnterStylusStep();
            return;
        }
        if (_step == CheckinStep.Greeting)
        {
            EnterGreetingStep();
            return;
        }
        if (_step == CheckinStep.ScreenShare)
        {
            EnterScreenShareStep();
            return;
        }

        // 일반 input/display step — 단계 타이머는 여기서 끝난다.
        StopStepTimer();
        HideStepPanels();
        StepPanel.Visibility = Visibility.Visible;

        // The Display step's text depends on the monitor check outcome; other steps use fixed
        // content.
        var text = _step == CheckinStep.Display
            ? CheckinStepContent.ForDisplayCheck(_displayOutcome)
            : CheckinStepContent.For(_step);
        TitleText.Text = text.Title;
        BodyText.Text = text.Body;

        // The input spec decides which boxes show and what their placeholders say; focus moves to
        // the first box when it is visible.
        var inputSpec = CheckinInputPolicy.For(_step);
        InputPanel.Visibility = inputSpec.ShowPrimary ? Visibility.Visible : Visibility.Collapsed;
        SecondaryInputRow.Visibility = inputSpec.ShowSecondary ? Visibility.Visible : Visibility.Collapsed;
        if (inputSpec.ShowPrimary)
        {
            PrimaryPlaceholder.Text = inputSpec.PrimaryPlaceholder;
            SecondaryPlaceholder.Text = inputSpec.SecondaryPlaceholder;
            UpdatePlaceholders();
            PrimaryInput.Focus();
        }
        RenderTypingStrip();

        // The badge shows on steps the policy reports as simulated.
        SimulatedBadge.Visibility = CheckinFlowPolicy.IsSimulated(_step)
            ? Visibility.Visible : Visibility.Collapsed;

        // 뒤로는 첫 단계가 아닐 때만 보인다.
        BackButton.Visibility = current > 1 ? Visibility.Visible : Visibility.Collapsed;

        // 화면 점검이 미충족이면 버튼은 "다시 확인"으로 활성 상태를 유지한다.
        if (_step == CheckinStep.Display && !DisplayCheckPolicy.CanAdvance(_displayOutcome))
        {
            NextButton.Content = "다시 확인";
            NextButton.IsEnabled = true;
        }
        else
        {
            // The last step in the order labels the button as completing the check-in.
            NextButton.Content = current >= total ? "체크인 완료" : "다음";
            UpdateAdvanceState();
        }
    }

    // ── 카메라 미리보기 ──

    void StartPreview()
    {
        // 이미 미리보기가 돌고 있으면 다시 시작하지 않는다.
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested || _preview.IsRunning) return;
        // Clearing the bitmap and the frame time makes capture wait for a fresh frame from this
        // run.
        _previewBitmap = null;
        _lastPreviewFrameAt = 0;
        CameraPreview.Source = null;
        GreetingPreview.Source = null;
        GreetingCaptureButton.IsEnabled = false;
        // 단계 이탈은 StopPreview(프레임 정지 + 핸들러 분리) 한 곳에서 맡는다.
        _preview.FrameAvailable -= OnCameraFrame;
        _preview.FrameAvailable += OnCameraFrame;
        _preview.Start();
    }

    /// <summary>
    /// The handler is detached before the source stops, so no further frames are queued.
    /// </summary>
    void StopPreview()
    {
        _preview.FrameAvailable -= OnCameraFrame;
        _preview.Stop();
    }

    /// <summary>
    /// Copies each frame into the shared bitmap on the dispatcher. The probe generation is captured
    /// when the frame arrives, so frames from an earlier probe are dropped.
    /// </summary>
    void OnCameraFrame(object? sender, CameraFrame frame)
    {
        var generation = _cameraPreparationGeneration;
        Dispatcher.BeginInvoke(() =>
        {
            // Frames are dropped after close, after a newer probe, when the preview stopped, or
            // outside the camera and photo steps.
            if (_checkinLifetime.IsCancellationRequested || generation != _cameraPreparationGeneration
                || !_preview.IsRunning || _step is not (CheckinStep.CameraWait or CheckinStep.Greeting))
                return;
            // The bitmap is reallocated only when the frame size changes, and both preview images
            // are pointed at it.
            if (_previewBitmap is null || _previewBitmap.PixelWidth != frame.Width
                || _previewBitmap.PixelHeight != frame.Height)
            {
                _previewBitmap = new WriteableBitmap(
                    frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
                CameraPreview.Source = _previewBitmap;
                GreetingPreview.Source = _previewBitmap;
            }
            // Stride is width × 4 bytes for Bgra32; a 640-pixel-wide frame uses 2560 bytes per
            // row.
            _previewBitmap.WritePixels(
                new Int32Rect(0, 0, frame.Width, frame.Height),
                frame.Pixels,
                frame.Width * 4,
                0);
            // Frame time used by PreviewFrameAge for the capture and stall checks.
            _lastPreviewFrameAt = Stopwatch.GetTimestamp();
            // The capture button is enabled by the first frame on the photo step while no photo is
            // held.
            if (_step == CheckinStep.Greeting && _greetingShot is null)
                GreetingCaptureButton.IsEnabled = true;
        }, DispatcherPriority.Render);
    }

    // 본인 확인 사진은 한 장만 찍는다.

    void EnterGreetingStep()
    {
        // Without a photo, the camera probe runs and, when the camera is ready, switches to the
        // live preview; with a photo, the captured image is shown.
        StopStepTimer();
        HideStepPanels();
        if (_greetingShot is null)
        {
            CameraPanel.Visibility = Visibility.Visible;
            _ = ProbeCameraAsync();
        }
        else
        {
            GreetingPanel.Visibility = Visibility.Visible;
            ShowCapturedGreeting();
        }
    }

    /// <summary>
    /// With a photo already held, the button means "continue"; otherwise a capture happens only
    /// when the policy accepts the preview's run state and frame age.
    /// </summary>
    void OnCaptureGreetingPhoto(object sender, RoutedEventArgs e)
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested) return;
        if (_greetingShot is not null)
        {
            StopPreview();
            GoToNextStep();
            return;
        }
        if (_previewBitmap is null || !PhotoPreviewPolicy.CanCapture(_preview.IsRunning, PreviewFrameAge))
        {
            GreetingHint.Text = "카메라를 준비하는 중이에요. 잠시 후 다시 눌러 주세요";
            return;
        }
        // Copies the shared preview bitmap and freezes the copy, so later frames cannot change the
        // captured photo.
        var frozen = new WriteableBitmap(_previewBitmap);
        frozen.Freeze();
        _greetingShot = frozen;
        _logger.Information("체크인 본인 확인 사진 촬영 {Width}x{Height}",
            frozen.PixelWidth, frozen.PixelHeight);
        StopStepTimer();
        StopPreview();
        ShowCapturedGreeting();
    }

    /// <summary>
    /// Switches the photo panel into review mode: retake shown, capture button relabelled to
    /// continue.
    /// </summary>
    void ShowCapturedGreeting()
    {
        GreetingShot.Source = _greetingShot;
        GreetingShot.Visibility = Visibility.Visible;
        GreetingRetakeButton.Visibility = Visibility.Visible;
        GreetingCaptureButton.Content = "이 사진으로 진행";
        GreetingCaptureButton.IsEnabled = true;
        GreetingHint.Text = "이 사진으로 진행할게요";
        GreetingFrame.BorderBrush = (Brush)FindResource("CheckinBrand");
    }

    /// <summary>
    /// Clears the photo and re-enters the step, which runs a new camera probe.
    /// </summary>
    void OnRetakeGreetingPhoto(object sender, RoutedEventArgs e)
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested) return;
        _greetingShot = null;
        GreetingShot.Visibility = Visibility.Collapsed;
        GreetingFrame.BorderBrush = (Brush)FindResource("CheckinBorder");
        EnterGreetingStep();
    }

    /// <summary>
    /// Stops the preview unless the current step needs it, then collapses every step panel so that
    /// the caller shows exactly one.
    /// </summary>
    void HideStepPanels()
    {
        CheckinCard.Visibility = Visibility.Visible;
        if (!CheckinPreviewPolicy.NeedsPreview(_step)) StopPreview();
        StepPanel.Visibility = Visibility.Collapsed;
        CameraPanel.Visibility = Visibility.Collapsed;
        GazeCalibrationPanel.Visibility = Visibility.Collapsed;
        HeadPosePanel.Visibility = Visibility.Collapsed;
        VoicePanel.Visibility = Visibility.Collapsed;
        StylusPanel.Visibility = Visibility.Collapsed;
        GreetingPanel.Visibility = Visibility.Collapsed;
        MeditationPanel.Visibility = Visibility.Collapsed;
    }

    // 타이머는 단계마다 1개만(새로 시작할 때 이전 것을 멈춘다).
    void StopStepTimer()
    {
        // Stops the current step timer and resets the clock shared by the timed steps.
        _stepTimer?.Stop();
        _stepTimer = null;
        _stepClock.Reset();
    }

    /// <summary>
    /// Replaces any running step timer, so only one exists at a time, and restarts the step clock
    /// from zero.
    /// </summary>
    void StartStepTimer(EventHandler onTick, TimeSpan interval)
    {
        StopStepTimer();
        _stepClock.Restart();
        _stepTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = interval
        };
        _stepTimer.Tick += onTick;
        _stepTimer.Start();
    }

    /// <summary>
    /// The camera panel shows while the probe below decides between resuming, the photo step or a
    /// failure message.
    /// </summary>
    void EnterCameraStep()
    {
        StopStepTimer();
        HideStepPanels();
        CameraPanel.Visibility = Visibility.Visible;
        _ = ProbeCameraAsync();
    }

    /// <summary>
    /// Probes the camera, then resumes to a saved step, opens the photo preview, or shows guidance.
    /// The generation is incremented before awaiting, so an older probe that finishes late returns
    /// without touching the UI.
    /// </summary>
    async System.Threading.Tasks.Task ProbeCameraAsync()
    {
        var generation = ++_cameraPreparationGeneration;
        StopPreview();
        CameraPreviewFrame.Visibility = Visibility.Collapsed;
        CameraTitle.Text = "카메라를 확인하고 있어요";
        CameraBody.Text = "잠시만 기다려 주세요.";
        CameraSettingsButton.Visibility = Visibility.Collapsed;
        CameraRetryButton.IsEnabled = false;
        try
        {
            await _camera.IsReadyAsync(_checkinLifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_checkinLifetime.IsCancellationRequested) { return; }
        if (_checkinLifetime.IsCancellationRequested || generation != _cameraPreparationGeneration
            || _step is not (CheckinStep.CameraWait or CheckinStep.Greeting)) return;
        var availability = _camera.Last;
        // A pending resume target is taken when the policy accepts the probed availability,
        // skipping the photo.
        if (CheckinRestorePolicy.CanResumeAfterCamera(_resumeAfterCamera, availability))
        {
            _step = _resumeAfterCamera!.Value;
            _resumeAfterCamera = null;
            PrepareInputStep();
            Render();
            return;
        }
        // A ready camera switches to the photo step, starts the preview, and polls for stalls
        // every 250 ms.
        if (availability == DeviceAvailability.Ready)
        {
            _resumeAfterCamera = null;
            _step = CheckinStep.Greeting;
            CameraPanel.Visibility = Visibility.Collapsed;
            GreetingPanel.Visibility = Visibility.Visible;
            GreetingHint.Text = "카메라 정면을 바라봐 주세요";
            GreetingShot.Visibility = Visibility.Collapsed;
            GreetingRetakeButton.Visibility = Visibility.Collapsed;
            GreetingCaptureButton.Content = "사진 찍기";
            StartPreview();
            StartStepTimer(OnPhotoPreviewTick, TimeSpan.FromMilliseconds(250));
        }
        else
            ShowCameraFailure(availability);
    }

    void OnPhotoPreviewTick(object? sender, EventArgs e)
    {
        // 사진을 찍었거나 단계를 벗어나면 타이머를 멈춘다.
        if (_step != CheckinStep.Greeting || _greetingShot is not null) { StopStepTimer(); return; }
        // The policy decides from run state, step time and frame age when the preview counts as
        // stalled. A camera reporting Ready without frames is shown as Unknown.
        if (!PhotoPreviewPolicy.NeedsRetry(_preview.IsRunning, _preview.Availability, _stepClock.Elapsed, PreviewFrameAge))
            return;
        ShowCameraFailure(_preview.Availability == DeviceAvailability.Ready
            ? DeviceAvailability.Unknown : _preview.Availability);
    }

    /// <summary>마지막 카메라 프레임 이후의 경과 시간.</summary>
    TimeSpan? PreviewFrameAge => _lastPreviewFrameAt == 0
        ? null : Stopwatch.GetElapsedTime(_lastPreviewFrameAt);

    /// <summary>
    /// Stops the timer and preview, returns to the camera panel, and shows the guidance for the
    /// given availability with a retry button.
    /// </summary>
    void ShowCameraFailure(DeviceAvailability availability)
    {
        StopStepTimer();
        StopPreview();
        GreetingCaptureButton.IsEnabled = false;
        GreetingPanel.Visibility = Visibility.Collapsed;
        CameraPanel.Visibility = Visibility.Visible;
        CameraPreviewFrame.Visibility = Visibility.Collapsed;
        var guidance = CameraGuidancePolicy.For(availability);
        CameraTitle.Text = guidance.Title;
        CameraBody.Text = guidance.Body;
        // With no camera at all, the body text is replaced with one saying a camera is needed for
        // the photo.
        if (availability == DeviceAvailability.NoDevice)
            CameraBody.Text = "사진을 찍으려면 카메라가 필요해요. 카메라를 연결한 뒤 다시 확인해 주세요.";
        CameraSettingsButton.Visibility = CameraGuidancePolicy.ShowsSettingsButton(availability)
            ? Visibility.Visible : Visibility.Collapsed;
        CameraRetryButton.Content = "다시 확인";
        CameraRetryButton.IsEnabled = true;
        _logger.Information("체크인 카메라 단계 → {Availability}", availability);
    }

    /// <summary>
    /// Ignored before readiness and after close; each press starts a new probe generation.
    /// </summary>
    void OnRetryCamera(object sender, RoutedEventArgs e)
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested) return;
        _ = ProbeCameraAsync();
    }

    void OnOpenCameraSettings(object sender, RoutedEventArgs e)
    {
        // OS 카메라 개인정보 설정 화면을 여는 것뿐이다.
        try { Process.Start(new ProcessStartInfo { FileName = "ms-settings:privacy-webcam", UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { _logger.Warning(ex, "카메라 설정 화면 열기 실패"); }
    }

    /// <summary>
    /// Shows a failure when no calibration port exists. Otherwise a calibration starts only if none
    /// is under way, so re-rendering the step does not restart it.
    /// </summary>
    void EnterGazeStep()
    {
        StopStepTimer();
        HideStepPanels();
        GazeCalibrationPanel.Visibility = Visibility.Visible;
        if (_gazeCalibration is null)
        {
            ShowGazeFailure("시험감독 서비스와 연결되지 않았습니다. 서비스를 확인한 뒤 다시 시도해 주세요.");
            return;
        }
        if (!_gazeStarted) _ = StartGazeCalibrationAsync();
    }

    /// <summary>
    /// Refuses to start without camera-analysis consent. Otherwise it cancels any previous attempt,
    /// creates a new token and asks the service to start, then applies the first progress and
    /// begins polling unless that progress is already terminal.
    /// </summary>
    async System.Threading.Tasks.Task StartGazeCalibrationAsync()
    {
        if (_gazeCalibration is null || _gazeStarted || _closed || !_bindingReady) return;
        if (!_lastSensorConsent.CameraAnalysis)
        {
            ShowGazeFailure(FailureMessage("camera_consent_required"));
            return;
        }
        // Set before the await so that a second call during the request returns early.
        _gazeStarted = true;
        _gazeCts?.Cancel();
        _gazeCts?.Dispose();
        _gazeCts = new CancellationTokenSource();
        var attempt = _gazeCts;
        // Marks that the service camera was requested, so that closing the window reports a
        // cancellation.
        _serviceCameraRequested = true;
        GazeTarget.Visibility = Visibility.Collapsed;
        GazeRetryButton.Visibility = Visibility.Collapsed;
        GazeContinueButton.IsEnabled = false;
        GazeStatusText.Text = "아이트래커를 준비하고 있어요.";
        try
        {
            var started = await _gazeCalibration.StartAsync(attempt.Token);
            // Discarded if the window closed, a newer attempt replaced this one, or the step
            // changed.
            if (_closed || !ReferenceEquals(_gazeCts, attempt) || _step != CheckinStep.Gaze) return;
            ApplyGazeProgress(started);
            // Polling runs only while the state is neither failed nor completed.
            if (started.State is not ("failed" or "completed"))
                StartGazePolling();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            _logger.Warning(exception, "네이티브 시선 보정 시작 실패");
            if (!_closed && ReferenceEquals(_gazeCts, attempt))
                ShowGazeFailure("서비스와 연결하지 못했습니다. 다시 시도해 주세요.");
        }
    }

    /// <summary>
    /// Creates at most one poll timer, which runs every 250 ms at background priority.
    /// </summary>
    void StartGazePolling()
    {
        if (_gazePollTimer is not null) return;
        _gazePollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(250) };
        _gazePollTimer.Tick += OnGazePollTick;
        _gazePollTimer.Start();
    }

    /// <summary>
    /// Skips a tick while a request is in flight, and applies the result only if the attempt is
    /// still current and the step is still Gaze.
    /// </summary>
    async void OnGazePollTick(object? sender, EventArgs e)
    {
        if (_gazeCalibration is null || _gazeCts is null || _gazePollInFlight) return;
        _gazePollInFlight = true;
        var attempt = _gazeCts;
        try
        {
            var status = await _gazeCalibration.GetStatusAsync(attempt.Token);
            if (!_closed && ReferenceEquals(_gazeCts, attempt) && _step == CheckinStep.Gaze)
                ApplyGazeProgress(status);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            _logger.Warning(exception, "네이티브 시선 보정 상태 조회 실패");
            if (!_closed && ReferenceEquals(_gazeCts, attempt))
                ShowGazeFailure("보정 상태를 확인하지 못했습니다. 다시 시도해 주세요.");
        }
        finally { _gazePollInFlight = false; }
    }

    /// <summary>
    /// Stores the progress, repositions the target, and updates the view for the reported state;
    /// unknown states leave the text as it was.
    /// </summary>
    void ApplyGazeProgress(GazeCalibrationProgress status)
    {
        _gazeProgress = status;
        PositionGazeTarget();
        switch (status.State)
        {
            case "awaitingtarget":
                GazeTarget.Visibility = Visibility.Visible;
                GazeTarget.IsHitTestVisible = true;
                GazeTarget.Opacity = 1;
                GazeInstructionText.Text = "점을 바라본 뒤 클릭해 주세요. 머리는 편안하게 고정해 주세요.";
                // TargetIndex is shown one-based, so index 0 of 5 reads "1 / 5".
                GazeStatusText.Text = $"{status.TargetIndex + 1} / {status.TargetCount} 지점";
                break;
            case "collecting":
                GazeTarget.Visibility = Visibility.Visible;
                GazeTarget.IsHitTestVisible = false;
                GazeTarget.Opacity = .7;
                GazeInstructionText.Text = "그대로 잠시 바라봐 주세요.";
                GazeStatusText.Text =
                    $"{status.TargetIndex + 1} / {status.TargetCount} 지점 · 안정 표본 {status.AcceptedSamples} / {status.RequiredSamples}";
                break;
            case "fitting":
                GazeTarget.Visibility = Visibility.Collapsed;
                GazeInstructionText.Text = "보정 품질을 확인하고 있어요.";
                GazeStatusText.Text = "화면 전체 오차를 검증하는 중입니다.";
                break;
            // On completion, polling stops without cancelling the service, and Continue becomes
            // the only way on.
            case "completed":
                StopGazePolling(cancelService: false);
                GazeTarget.Visibility = Visibility.Collapsed;
                GazeInstructionText.Text = "시선 보정이 완료되었습니다.";
                GazeStatusText.Text =
                    $"{status.ModelKind} · 검증 오차 {status.ValidationRootMeanSquareError:F3} · p95 {status.ValidationP95Error:F3}";
                GazeRetryButton.Visibility = Visibility.Collapsed;
                GazeContinueButton.IsEnabled = true;
                break;
            case "failed":
                ShowGazeFailure(FailureMessage(status.FailureCode));
                break;
        }
    }

    async void OnGazeTargetClick(object? sender, MouseButtonEventArgs e)
    {
        // 클릭 한 번은 현재 대기 중인 지점 하나만 확인한다.
        if (_gazeCalibration is null || _gazeCts is null || _gazeTargetAckInFlight) return;
        // Only a target that is waiting for a click can be acknowledged.
        if (_gazeProgress is not { State: "awaitingtarget" } status) return;
        _gazeTargetAckInFlight = true;
        var attempt = _gazeCts;
        // 확인 요청이 끝날 때까지 같은 지점을 다시 클릭하지 못하게 한다.
        GazeTarget.IsHitTestVisible = false;
        GazeInstructionText.Text = "클릭을 확인하고 있어요. 점을 계속 바라봐 주세요.";
        _logger.Information("Gaze target clicked index={TargetIndex}", status.TargetIndex);
        try
        {
            var updated = await _gazeCalibration.AcknowledgeTargetAsync(
                status.TargetIndex, attempt.Token);
            if (!_closed && ReferenceEquals(_gazeCts, attempt) && _step == CheckinStep.Gaze)
                ApplyGazeProgress(updated);
        }
        catch (Exception exception)
        {
            _logger.Warning(exception, "시선 보정 타깃 확인 실패");
            if (!_closed && ReferenceEquals(_gazeCts, attempt))
                ShowGazeFailure("현재 지점을 시작하지 못했습니다. 다시 시도해 주세요.");
        }
        finally { _gazeTargetAckInFlight = false; }
    }

    void OnGazeCanvasSizeChanged(object sender, SizeChangedEventArgs e) => PositionGazeTarget();

    /// <summary>
    /// Target coordinates are offset by 0.5 and scaled to the canvas, so on an 800-pixel-wide
    /// canvas a TargetX of 0 centres at 400 and -0.5 at the left edge. Half the target's size is
    /// subtracted to centre it.
    /// </summary>
    void PositionGazeTarget()
    {
        if (_gazeProgress is not { TargetX: not null, TargetY: not null }
            || GazeCalibrationCanvas.ActualWidth <= 0 || GazeCalibrationCanvas.ActualHeight <= 0) return;
        var centerX = (_gazeProgress.TargetX.Value + .5) * GazeCalibrationCanvas.ActualWidth;
        var centerY = (_gazeProgress.TargetY.Value + .5) * GazeCalibrationCanvas.ActualHeight;
        Canvas.SetLeft(GazeTarget, centerX - GazeTarget.Width / 2);
        Canvas.SetTop(GazeTarget, centerY - GazeTarget.Height / 2);
    }

    /// <summary>
    /// Cancels the service calibration before going back. If the service does not release the
    /// camera, the student stays on this step with a failure message.
    /// </summary>
    async void OnGazeBackClick(object sender, RoutedEventArgs e)
    {
        if (_gazeNavigationInFlight || _closed) return;
        _gazeNavigationInFlight = true;
        try
        {
            // 단계를 떠날 때 서비스 카메라를 돌려받는다.
            StopGazePolling(cancelService: false);
            GazeContinueButton.IsEnabled = false;
            GazeStatusText.Text = "카메라를 미리보기로 돌려주고 있어요.";
            var released = await CancelGazeServiceAsync();
            if (_closed || _step != CheckinStep.Gaze) return;
            if (!released)
            {
                // 취소가 실패하면 이 단계에 남는다.
                ShowGazeFailure("서비스가 카메라를 놓지 못했습니다. 다시 시도하거나 비상탈출을 이용해 주세요.");
                return;
            }
            _gazeStarted = false;
            _step = CheckinFlowPolicy.PreviousIn(_order, _step);
            PrepareInputStep();
            Render();
        }
        finally { _gazeNavigationInFlight = false; }
    }

    /// <summary>
    /// Resets the started flag so that StartGazeCalibrationAsync runs a fresh attempt.
    /// </summary>
    async void OnGazeRetryClick(object sender, RoutedEventArgs e)
    {
        if (_gazeNavigationInFlight || _closed) return;
        _gazeNavigationInFlight = true;
        try
        {
            StopGazePolling(cancelService: false);
            _gazeStarted = false;
            await StartGazeCalibrationAsync();
        }
        finally { _gazeNavigationInFlight = false; }
    }

    /// <summary>
    /// Continues only after a completed state and when no navigation is in flight. It moves with
    /// CheckinFlowPolicy.Next, not through _order.
    /// </summary>
    void OnGazeContinueClick(object sender, RoutedEventArgs e)
    {
        // 서비스가 완료를 알린 뒤에만 진행한다.
        if (_gazeProgress?.State != "completed" || _gazeNavigationInFlight || _closed) return;
        StopGazePolling(cancelService: false);
        _gazeStarted = false;
        _step = CheckinFlowPolicy.Next(_step);
        PrepareInputStep();
        Render();
    }

    /// <summary>
    /// Stops polling and shows the message with Retry; Continue stays disabled.
    /// </summary>
    void ShowGazeFailure(string message)
    {
        StopGazePolling(cancelService: false);
        GazeTarget.Visibility = Visibility.Collapsed;
        GazeInstructionText.Text = "시선 보정을 완료하지 못했습니다.";
        GazeStatusText.Text = message;
        GazeRetryButton.Visibility = Visibility.Visible;
        GazeContinueButton.IsEnabled = false;
    }

    /// <summary>
    /// Stops and detaches the poll timer and cancels the current attempt's token. The service
    /// itself is told to cancel only when asked, and that call is fire-and-forget.
    /// </summary>
    void StopGazePolling(bool cancelService)
    {
        if (_gazePollTimer is not null)
        {
            _gazePollTimer.Stop();
            _gazePollTimer.Tick -= OnGazePollTick;
            _gazePollTimer = null;
        }
        _gazeCts?.Cancel();
        _gazeCts?.Dispose();
        _gazeCts = null;
        if (cancelService && _gazeCalibration is not null) _ = CancelGazeServiceAsync();
    }

    /// <summary>
    /// Uses CancellationToken.None so the request is not cut short by the window's lifetime; any
    /// exception becomes false.
    /// </summary>
    async System.Threading.Tasks.Task<bool> CancelGazeServiceAsync()
    {
        try
        {
            await _gazeCalibration!.CancelAsync(CancellationToken.None);
            return true;
        }
        catch (Exception exception)
        {
            _logger.Debug(exception, "시선 보정 취소 보고 실패");
            return false;
        }
    }

    /// <summary>
    /// Unknown codes fall through to a general camera and face-position message.
    /// </summary>
    static string FailureMessage(string code) => code switch
    {
        "quality_gate_failed" => "조명과 카메라 위치를 확인한 뒤 다시 보정해 주세요.",
        "profile_save_denied" => "보정 결과를 저장할 권한이 없습니다. 관리자에게 알려 주세요.",
        "profile_save_failed" => "보정 결과를 저장하지 못했습니다. 다시 시도해 주세요.",
        "environment_unavailable" => "카메라와 주 화면 정보를 확인하지 못했습니다. 연결 상태를 확인해 주세요.",
        "environment_changed" => "보정 중 카메라 또는 화면 구성이 바뀌었습니다. 다시 보정해 주세요.",
        "camera_consent_required" => "카메라 분석 동의가 필요합니다. 체크인을 다시 시작해 주세요.",
        "checkin_session_unavailable" => "현재 체크인 세션이 끝났거나 바뀌었습니다. 교사에게 확인해 주세요.",
        "emergency_recovery" => "비상탈출 후에는 서비스를 재시작해야 다시 체크인할 수 있습니다.",
        "camera_release_pending" => "카메라를 해제하지 못했습니다. 서비스 상태를 확인해 주세요.",
        "camera_preparation_timeout" => "카메라 영상이 도착하지 않습니다. 다른 카메라 앱을 닫고 다시 시도해 주세요.",
        "target_sample_timeout" => "20초 동안 시선 표본을 충분히 모으지 못했습니다. 얼굴과 눈이 잘 보이도록 조명과 카메라 위치를 확인한 뒤 다시 보정해 주세요.",
        _ => "카메라와 얼굴 위치를 확인한 뒤 다시 시도해 주세요."
    };

    /// <summary>머리 정면 안착 단계 진입 — 시작 버튼을 누르면 측정을 시작한다.</summary>
    void EnterHeadPoseStep()
    {
        // Disposes any earlier measurement, stops timers, and shows only the start button, with
        // Next hidden.
        LeaveHeadPoseStep();
        StopStepTimer();
        HideStepPanels();
        HeadPosePanel.Visibility = Visibility.Visible;
        var content = CheckinStepContent.For(CheckinStep.HeadPose);
        HeadPoseTitle.Text = content.Title;
        HeadPoseBody.Text = content.Body;
        HeadPoseHint.Text = "";
        HeadPoseProgress.Text = "";
        ShowHeadPoseActions(AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepPolicy.StartLabel, canProceed: false);
    }

    /// <summary>Leaving the step (back/next) cancels the service measurement and stops polling.</summary>
    void LeaveHeadPoseStep()
    {
        // The field is cleared before disposing, so pending ticks see a different entry and
        // return.
        var entry = _headPoseEntry;
        _headPoseEntry = null;
        if (entry is null) return;
        StopStepTimer();
        entry.Dispose();
    }

    /// <summary>
    /// Starts a new measurement lifetime, hides the buttons, and polls every 200 ms, with the first
    /// poll run immediately.
    /// </summary>
    void OnHeadPoseStartClick(object sender, RoutedEventArgs e)
    {
        if (_step != CheckinStep.HeadPose) return;
        LeaveHeadPoseStep();
        ShowHeadPoseActions(null, canProceed: false);
        _headPoseEntry = new AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepLifetime(
            _headNeutral!);
        StartStepTimer(OnHeadPoseTick, TimeSpan.FromMilliseconds(200));
        OnHeadPoseTick(this, EventArgs.Empty);
    }

    void OnHeadPoseNextClick(object sender, RoutedEventArgs e)
    {
        if (_step != CheckinStep.HeadPose) return;
        GoToNextStep();
    }

    /// <summary>
    /// A poll result applies only while the step is still HeadPose, this entry is still the current
    /// one, and it is active.
    /// </summary>
    bool IsCurrentHeadPoseEntry(AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepLifetime entry,
        CheckinStep capturedStep)
        => capturedStep == CheckinStep.HeadPose
           && _step == capturedStep
           && ReferenceEquals(_headPoseEntry, entry)
           && entry.IsActive;

    /// <summary>
    /// Polls the measurement and updates the hint and progress text. The current-entry check runs
    /// before and after the await, and the outcome is disposed either way.
    /// </summary>
    async void OnHeadPoseTick(object? sender, EventArgs e)
    {
        var entry = _headPoseEntry;
        var capturedStep = _step;
        if (entry is null || !IsCurrentHeadPoseEntry(entry, capturedStep)) return;
        var outcome = await entry.PollAsync().ConfigureAwait(true);
        using (outcome)
        {
            var view = outcome.View;
            if (view is null || !IsCurrentHeadPoseEntry(entry, capturedStep)) return;
            HeadPoseHint.Text = view.Hint;
            HeadPoseProgress.Text = view.Progress;
            // Polling continues until the view reports completion or a retry.
            if (!view.Completed && !view.CanRetry) return;
            StopStepTimer();
            ShowHeadPoseActions(view.CanRetry ? AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepPolicy.RetryLabel : null,
                view.CanProceed);
            _logger.Information(
                "체크인 정면 자세 시도 종료 completed={Completed} retry={CanRetry} proceed={CanProceed}",
                view.Completed, view.CanRetry, view.CanProceed);
        }
    }

    /// <summary>
    /// A null label hides the start button; Next shows only when proceeding is allowed.
    /// </summary>
    void ShowHeadPoseActions(string? startLabel, bool canProceed)
    {
        HeadPoseStartButton.Content = startLabel ?? "";
        HeadPoseStartButton.Visibility = startLabel is null ? Visibility.Collapsed : Visibility.Visible;
        HeadPoseNextButton.Content = AlvaTo.Student.UI.Checkin.HeadPose.HeadNeutralStepPolicy.NextLabel;
        HeadPoseNextButton.Visibility = canProceed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The Next button reflects the samples already held, and the step timer watches for
    /// auto-advance.
    /// </summary>
    void EnterStylusStep()
    {
        HideStepPanels();
        StylusPanel.Visibility = Visibility.Visible;
        StylusNextButton.IsEnabled = StylusCapturePolicy.CanAdvance(_stylusSamples.Count);
        UpdateStylusHint();
        // 자동 진행 감시 — OnStylusMove(실제 필압·속도)가 샘플을 쌓는다.
        StartStepTimer(OnStylusTick, TimeSpan.FromMilliseconds(250));
    }

    void OnStylusTick(object? sender, EventArgs e)
    {
        // Advances once the policy accepts the sample count and the time spent on the step.
        if (!StylusCapturePolicy.ShouldAutoAdvance(_stylusSamples.Count, _stepClock.Elapsed)) return;
        _logger.Information("체크인 펜 자동 진행 samples={Count}", _stylusSamples.Count);
        GoToNextStep();
    }

    void OnStylusMove(object sender, StylusEventArgs e)
    {
        // Pen samples are taken only with behaviour consent and while metrics are not frozen.
        if (!_behaviorAnalysisAllowed || _frozenMetrics is not null) return;
        if (!StylusCapturePolicy.CountsAsSample(e.StylusDevice is not null && !e.InAir)) return;
        var points = e.GetStylusPoints(StylusCanvas);
        if (points.Count == 0) return;
        // Only the last point of each move event is used. Speed comes from the straight-line
        // distance to the previous point over the time since it. For example, moving from (0,0) to
        // (3,4) gives 5 pixels, and the first sample uses distance 0.
        var point = points[^1];
        var elapsed = _stylusClock.Elapsed.TotalMilliseconds;
        var distance = _lastStylusPoint is null ? 0
            : Math.Sqrt(Math.Pow(point.X - _lastStylusPoint.Value.X, 2)
                + Math.Pow(point.Y - _lastStylusPoint.Value.Y, 2));
        _stylusSamples.Add(new(
            StylusCapturePolicy.NormalizePressure(point.PressureFactor),
            StylusCapturePolicy.Velocity(distance, elapsed - _lastStylusMs)));
        _lastStylusPoint = new(point.X, point.Y);
        _lastStylusMs = elapsed;
        StylusNextButton.IsEnabled = StylusCapturePolicy.CanAdvance(_stylusSamples.Count);
        UpdateStylusHint();
    }

    void UpdateStylusHint()
    {
        StylusHint.Text = "마우스, 터치 또는 펜으로 그려 보세요. 다음을 눌러 계속 진행할 수 있어요.";
    }

    /// <summary>
    /// Logs the sample count and advances, whatever number of samples was collected.
    /// </summary>
    void OnSkipStylus(object sender, RoutedEventArgs e)
    {
        _logger.Information("체크인 펜 단계 종료 samples={Count}", _stylusSamples.Count);
        GoToNextStep();
    }

    /// <summary>
    /// The button reads "next" when mic analysis is not allowed or the measurement is done, so the
    /// step can be passed without recording.
    /// </summary>
    void EnterVoiceStep()
    {
        StopStepTimer();
        HideStepPanels();
        VoicePanel.Visibility = Visibility.Visible;
        VoiceHint.Text = !_micAnalysisAllowed
            ? "마이크 분석 동의가 없어 측정을 건너뜁니다. 음성 정보는 수집하지 않습니다."
            : _voiceMeasurementCompleted
            ? "마이크 측정을 마쳤어요. 다음 단계로 진행해 주세요."
            : "시작 버튼을 누른 뒤 5초 동안 조용히 있어 주세요.";
        VoiceMeter.Width = 0;
        VoiceStartButton.IsEnabled = true;
        VoiceStartButton.Content = !_micAnalysisAllowed || _voiceMeasurementCompleted ? "다음" : "측정 시작";
    }

    void OnStartVoiceCheck(object sender, RoutedEventArgs e)
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested) return;
        // Without consent, or after a finished measurement, the button advances instead of
        // measuring.
        if (_voiceMeasurementCompleted || !_micAnalysisAllowed) { GoToNextStep(); return; }
        _ = RunVoiceCheckAsync();
    }

    /// <summary>
    /// Starts the microphone and, once it is available, collects samples on a timer. Samples and
    /// cursors are reset first, so a retry never mixes runs.
    /// </summary>
    async System.Threading.Tasks.Task RunVoiceCheckAsync()
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested || !EnsureCurrentInputBinding()) return;
        VoiceStartButton.IsEnabled = false;
        _voiceMeasurementCompleted = false;
        _voiceSamples.Clear();
        _voiceSpectrumSamples.Clear();
        _lastSpectrumSequence = 0;
        _lastVoiceSequence = 0;
        try
        {
            await _voice.StartAsync(_checkinLifetime.Token);
        }
        catch (OperationCanceledException) when (_checkinLifetime.IsCancellationRequested) { return; }
        if (_checkinLifetime.IsCancellationRequested || _step != CheckinStep.Voice) return;
        // When the microphone reports a device other than the bound one, it is stopped and
        // EnsureCurrentInputBinding resets the flow.
        if (_voice.CurrentCheckinDeviceId is { } activeId && activeId != DeviceId)
        {
            await _voice.StopAsync();
            EnsureCurrentInputBinding();
            VoiceHint.Text = "입력 장치가 바뀌었습니다. 현재 마이크로 다시 확인해 주세요.";
            VoiceStartButton.Content = "다시 확인"; VoiceStartButton.IsEnabled = true;
            return;
        }
        // The permission string uses the camera's mapping on the microphone's availability.
        _observedMicrophonePermission = CameraGuidancePolicy.ToPermissionState(_voice.Availability);
        if (!_voice.IsAvailable)
        {
            var guidance = CameraGuidancePolicy.For(_voice.Availability);
            VoiceHint.Text = guidance.Body;
            VoiceStartButton.Content = "다시 확인";
            VoiceStartButton.IsEnabled = true;
            _logger.Information("체크인 마이크 단계 → {Availability}", _voice.Availability);
            return;
        }
        // Each tick reads new samples until the collection duration has passed.
        StartStepTimer(OnVoiceTick, VoiceCapturePolicy.SampleInterval);
    }

    /// <summary>
    /// Reads the next level and spectrum samples, advances the meter, and at the end of the
    /// duration decides whether the run counts as complete.
    /// </summary>
    void OnVoiceTick(object? sender, EventArgs e)
    {
        // 수집 도중에 연결이 끊기면 이미 모인 샘플까지 버린다.
        if (!_voice.IsAvailable)
        {
            StopStepTimer();
            _voiceSamples.Clear();
            _voiceSpectrumSamples.Clear();
            VoiceHint.Text = "마이크 연결이 중단되었습니다. 다시 확인해 주세요.";
            VoiceStartButton.Content = "다시 확인";
            VoiceStartButton.IsEnabled = true;
            return;
        }
        // The cursor advances only when a newer sample exists, so each sample is added once.
        if (_voice.TryReadSample(ref _lastVoiceSequence, out var value))
            _voiceSamples.Add(value);
        if (_voice.TryReadSpectrum(ref _lastSpectrumSequence, out var rms))
            _voiceSpectrumSamples.Add(rms);
        // The meter is 320 pixels at 100 percent, so 50 percent draws 160.
        VoiceMeter.Width = 320 * VoiceCapturePolicy.ProgressPercent(_stepClock.Elapsed) / 100.0;
        if (_stepClock.Elapsed < VoiceCapturePolicy.CollectionDuration) return;

        StopStepTimer();
        // 수집이 끝난 시점에 장치가 유효하고, 충분한 표본이 최근까지 고르게 들어왔을 때만 측정 완료로 본다.
        _voiceMeasurementCompleted = _voice.IsAvailable && _voiceSamples.Count >= 10
            && _voice.HasRecentSample(TimeSpan.FromMilliseconds(250))
            && _voice.HasSampleCoverage(VoiceCapturePolicy.CollectionDuration - TimeSpan.FromMilliseconds(250));
        // The microphone is stopped whether or not the measurement succeeded.
        _voice.StopAsync();
        VoiceHint.Text = _voiceMeasurementCompleted
            ? "마이크 측정을 마쳤어요. 다음 단계로 진행해 주세요."
            : "마이크에서 충분한 소리를 측정하지 못했습니다. 다시 확인해 주세요.";
        VoiceStartButton.Content = _voiceMeasurementCompleted ? "다음" : "다시 확인";
        VoiceStartButton.IsEnabled = true;
        _logger.Information("체크인 마이크 수집 완료 samples={Count}", _voiceSamples.Count);
    }

    /// <summary>
    /// Shared auto-advance path for the sensor steps. It honours the camera and photo resume
    /// targets and ends through the same completion gate as OnNextClick.
    /// </summary>
    void GoToNextStep()
    {
        if (!_bindingReady || _checkinLifetime.IsCancellationRequested) return;
        StopStepTimer();
        if (_step == CheckinStep.CameraWait && _resumeAfterCamera is { } afterCamera)
        {
            _resumeAfterCamera = null;
            _step = afterCamera;
            PrepareInputStep();
            Render();
            return;
        }
        var next = _step == CheckinStep.Greeting && _resumeAfterGreeting is { } resume
            ? resume
            : CheckinFlowPolicy.NextIn(_order, _step);
        if (_step == CheckinStep.Greeting) _resumeAfterGreeting = null;
        if (CheckinFlowPolicy.IsComplete(next))
        {
            // 자동 진행으로 끝에 닿아도 같은 한 번짜리 완료 게이트를 지난다.
            ReportCompletionOnce();
            return;
        }
        _step = next;
        EvaluateDisplayIfNeeded();
        PrepareInputStep();
        Render();
    }

    /// <summary>체크인 완료를 한 번만 알린다 — 사진 제출이 성공하고 화면 공유가 시작된 뒤에만.</summary>
    void ReportCompletionOnce()
    {
        // Reports at most once, and only after an accepted photo and a started screen share;
        // otherwise it returns silently and can be called again later.
        if (_completionReported) return;
        if (SubmissionResult?.PhotoOk != true || !ScreenShareSenderStarted) return;
        _completionReported = true;
        _logger.Information("체크인 완료 — 마지막 단계 {Step}", _step);
        // Each typing baseline is logged before the event fires.
        foreach (var metric in CollectedMetrics)
            _logger.Information(
                "체크인 baseline {Metric} samples={Count} median={Median:F1} mad={Mad:F1}",
                metric.MetricName,
                metric.SampleCount,
                metric.Median,
                metric.Mad);
        CheckinCompleted?.Invoke(this, EventArgs.Empty);
    }

    // ── 명상 사이클: 영상(있을 때) → 호흡. ──

    void EnterMeditation()
    {
        // Panels are switched on every call, but the setup below runs once per window.
        CheckinCard.Visibility = Visibility.Collapsed;
        StepPanel.Visibility = Visibility.Collapsed;
        MeditationPanel.Visibility = Visibility.Visible;
        if (_meditationEntered) return;
        _meditationEntered = true;
        // A rejected calibration changes both texts to say that some device measurements cannot be
        // used.
        CheckinMeasurementStatusText.Text = SubmissionResult?.CalibrationAccepted == false
            ? "일부 장치 측정값을 사용할 수 없습니다. 사진과 화면 공유 준비는 완료되었습니다."
            : string.Empty;
        MeditationTitle.Text = SubmissionResult?.CalibrationAccepted == false
            ? "사진과 화면 공유 준비를 마쳤습니다. 일부 장치 측정값은 사용할 수 없습니다."
            : CheckinStepContent.For(_step).Title;
        MeditationSimulatedBadge.Visibility = CheckinFlowPolicy.IsSimulated(_step)
            ? Visibility.Visible : Visibility.Collapsed;
        // Completion is reported on first entry, which covers both a fresh submission and a
        // restored session.
        ReportCompletionOnce();
        // The starting phase depends on the UI culture; when the video phase cannot start,
        // breathing begins at once.
        _meditationPhase = MeditationPolicy.InitialPhase(CultureInfo.CurrentUICulture);
        if (_meditationPhase == MeditationPhase.Video && TryStartVideo()) return;
        StartBreathing();
    }

    /// <summary>
    /// Returns false when the asset is missing or playback throws, so the caller falls back to
    /// breathing.
    /// </summary>
    bool TryStartVideo()
    {
        var path = MeditationAsset.Resolve();
        if (path is null)
        {
            // 자산이 없어도 치명적이지 않다 — 호흡으로 바로 간다.
            _logger.Warning("명상 영상을 찾지 못함 ({Relative}) — 호흡 화면으로 진행", MeditationAsset.RelativePath);
            return false;
        }
        try
        {
            // 소리 없이 한 번 재생한 뒤 호흡으로 넘어간다.
            MeditationVideo.Source = new Uri(path);
            MeditationVideo.Volume = 0;
            MeditationVideo.Visibility = Visibility.Visible;
            MeditationVideo.Play();
            _logger.Information("명상 영상 재생 시작");
            return true;
        }
        catch (Exception e)
        {
            _logger.Warning(e, "명상 영상 재생 실패 — 호흡 화면으로 진행");
            return false; // 예외가 나도 호흡 화면으로 넘어가 대기만 남는 화면을 만들지 않는다.
        }
    }

    void OnMeditationVideoEnded(object sender, RoutedEventArgs e)
    {
        _logger.Information("명상 영상 재생 완료");
        StartBreathing();
    }

    void OnMeditationVideoFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _logger.Warning(e.ErrorException, "명상 영상 재생 실패 — 호흡 화면으로 진행");
        StartBreathing();
    }

    void StartBreathing()
    {
        if (_breathingClock.IsRunning) return;            // 영상 종료와 실패가 겹쳐도 한 번만
        StopVideo();
        BreathingPanel.Visibility = Visibility.Visible;
        _meditationPhase = MeditationPhase.Breathing;
        _breathingClock.Restart();
        BreathingScale.ScaleX = MeditationPolicy.BreathingScaleRest;
        BreathingScale.ScaleY = MeditationPolicy.BreathingScaleRest;
        BreathingCircle.Opacity = MeditationPolicy.OpacityForScale(MeditationPolicy.BreathingScaleRest);
        // A new storyboard runs the breathing animation while the 100 ms timer updates the prompt
        // and progress.
        _breathingLoop = BreathingAnimationFactory.Build();
        _breathingLoop.Begin(this, isControllable: true);
        _breathingTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _breathingTimer.Tick += OnBreathingTick;
        _breathingTimer.Start();
        UpdateBreathingVisuals();
    }

    void OnBreathingTick(object? sender, EventArgs e) => UpdateBreathingVisuals();

    /// <summary>
    /// The phase and prompt are derived from elapsed breathing time. When the policy hides
    /// progress, the cycle is treated as finished: the timer stops and the close button appears.
    /// </summary>
    void UpdateBreathingVisuals()
    {
        var elapsed = _breathingClock.Elapsed;
        _meditationPhase = MeditationPolicy.BreathingPhaseAfter(elapsed);
        MeditationPrompt.Text = MeditationPolicy.PromptFor(_meditationPhase, elapsed);
        var progressVisible = MeditationPolicy.ShowsProgress(_meditationPhase);
        MeditationProgressTrack.Visibility = progressVisible ? Visibility.Visible : Visibility.Collapsed;
        if (progressVisible)
            MeditationProgressBar.Width = 240 * MeditationPolicy.ProgressRatio(_meditationPhase, elapsed, 0);
        else
        {
            // 호흡이 끝나면 타이머를 멈추고 닫기 버튼을 보인다.
            StopBreathingTimer();
            MeditationCloseButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// With a retry pending, the button runs it once and disables itself until SetCompletionRetry
    /// re-enables it; otherwise the window closes past the guard.
    /// </summary>
    void OnCloseAfterCheckin(object sender, RoutedEventArgs e)
    {
        if (_completionRetry is { } retry)
        {
            _completionRetry = null;
            MeditationCloseButton.IsEnabled = false;
            MeditationTitle.Text = "시험 연결을 다시 확인하고 있습니다.";
            retry();
            return;
        }
        _logger.Information("체크인 완료 후 학생이 대기 화면을 닫음");
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Ignored after close. A non-null action turns the close button into a retry and makes it
    /// visible; null restores the plain close button.
    /// </summary>
    public void SetCompletionRetry(Action? retry)
    {
        if (_closed) return;
        _completionRetry = retry;
        MeditationCloseButton.IsEnabled = true;
        MeditationCloseButton.Content = retry is null ? "창 닫기" : "완료 확인 다시 시도";
        MeditationTitle.Text = retry is null ? CheckinStepContent.For(_step).Title : "시험 연결 확인에 실패했습니다. 다시 시도해 주세요.";
        if (retry is not null) MeditationCloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Detaches the handler so the dropped timer cannot fire into this window.
    /// </summary>
    void StopBreathingTimer()
    {
        if (_breathingTimer is null) return;
        _breathingTimer.Stop();
        _breathingTimer.Tick -= OnBreathingTick;
        _breathingTimer = null;
    }

    /// <summary>
    /// Skipped when no video was ever set. Playback errors during cleanup are only logged, and the
    /// source is cleared either way.
    /// </summary>
    void StopVideo()
    {
        if (MeditationVideo.Visibility == Visibility.Collapsed && MeditationVideo.Source is null) return;
        try
        {
            MeditationVideo.Stop();
            MeditationVideo.Close();
        }
        catch (Exception e)
        {
            _logger.Debug(e, "명상 영상 정리 실패");
        }
        MeditationVideo.Source = null;
        MeditationVideo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Set first during cleanup; async gaze handlers check it after awaiting.
    /// </summary>
    bool _closed;
    // 서비스 카메라를 요청한 적이 있으면 창을 닫을 때 시선 보정 취소를 서비스에 보고한다.
    bool _serviceCameraRequested;

    /// <summary>
    /// Cancels the window lifetime first so that pending awaits return, then ends the head-pose
    /// measurement, timers, gaze polling (with a service cancel if the camera was requested),
    /// microphone, preview, breathing and video.
    /// </summary>
    void OnClosedCleanup(object? sender, EventArgs e)
    {
        // 늦게 도착한 콜백이 정리 뒤 상태를 바꾸지 않도록 먼저 닫힘을 표시한다.
        _closed = true;
        _checkinLifetime.Cancel();
        _checkinLifetime.Dispose();
        LeaveHeadPoseStep();
        StopStepTimer();
        StopGazePolling(cancelService: _serviceCameraRequested);
        _voice.Dispose();
        StopPreview();
        _preview.Dispose();
        StopBreathingTimer();
        _breathingClock.Stop();
        _breathingLoop?.Stop(this);
        _breathingLoop = null;
        StopVideo();
    }

    /// <summary>
    /// The interface members forward to the window's own Closed event, Show and Activate.
    /// </summary>
    event EventHandler ICheckinWindow.Closed { add => Closed += value; remove => Closed -= value; }
    void ICheckinWindow.Show() => Show();
    bool ICheckinWindow.Activate() => Activate();
}
