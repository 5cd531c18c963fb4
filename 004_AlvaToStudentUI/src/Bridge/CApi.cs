/*
 * Exposes a COM-visible object that page script calls with a fixed set of methods and read-only
 * properties. Each setter stores its argument in a private field and then fires one or two
 * notifications over the pipe client through SafeNotifyAsync, without waiting for them. Class-on
 * and class-off calls also switch the policy mode. If the pipe is disconnected, only the local
 * field changes. The snapshot properties read those fields back. FocusTimeRealtimePiProjection
 * filters a metric dictionary down to a fixed allow-list of keys with finite values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// cAPI — V1 WebView2 web에서 호출하던 COM ClassInterface와 동일한 시그니처를 제공.
///
/// cAPI 각 메서드는 내부적으로 IPC 연결을 통해 SendNotifyAsync를 호출한다.
/// host/platform/protocol 은 읽기 전용 속성이다.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class CApi {
    /// <summary>
    /// SafeNotifyAsync checks this client's IsConnected on every call, so a notification sent while
    /// disconnected is dropped and never queued or replayed.
    /// </summary>
    private readonly IPipeClient _pipeClient;
    /// <summary>
    /// Invoked on every read of host, so that property reflects the provider's current value rather
    /// than a cached one.
    /// </summary>
    private readonly Func<FpHostInfo> _hostInfoProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// _classOn and _classOff start as false/true, and setClassOn and setClassOff always flip them
    /// together, so they stay opposite.
    /// </summary>
    private bool _classOn;
    private bool _classOff = true;
    private bool _isScreenLocked;
    private bool _isScreenShared;
    private string _teacherClientId = string.Empty;
    private string _screenData = string.Empty;
    private string _programsJson = string.Empty;
    /// <summary>
    /// Written only by initializeProgramconfigs; setProgramconfig sends its JSON without updating
    /// this field.
    /// </summary>
    private string _programconfigsJson = string.Empty;

    public CApi(
        IPipeClient pipeClient,
        Func<FpHostInfo> hostInfoProvider,
        ILogger logger) {
        // Null dependencies fail here, so no later member needs to check them.
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _hostInfoProvider = hostInfoProvider ?? throw new ArgumentNullException(nameof(hostInfoProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // 읽기 전용 속성.
    public string platform => "windows-native-v2";

    public string host => _hostInfoProvider().ToJsonString();

    public int protocol => 1;

    // ---- v1 호환 메서드 (내부적으로 IPC notify 로 번역) -----------------

    public void initializeProgramconfigs(string programconfigsJson) {
        // Null is normalized to an empty string here and in the other setters, so the snapshot
        // properties never return null.
        _programconfigsJson = programconfigsJson ?? string.Empty;
        // The returned tasks are discarded: the script call returns immediately, and any failure
        // shows up only in the log.
        _ = SafeNotifyAsync("cAPI.initialize", new { programconfigsJson = _programconfigsJson });
        _ = SafeNotifyAsync("policy.replaceProgramconfigs", new { programconfigsJson = _programconfigsJson });
    }

    public void sendMsg(string message) {
        _screenData = message ?? string.Empty;
        _ = SafeNotifyAsync("cAPI.sendMsg", new { message = _screenData });
    }

    public void sendTeacherClientId(string teacherClientId) {
        _teacherClientId = teacherClientId ?? string.Empty;
        _ = SafeNotifyAsync("cAPI.setTeacherClientId", new { teacherClientId = _teacherClientId });
    }

    public void setClassOff(string reason) {
        _classOn = false;
        _classOff = true;
        _ = SafeNotifyAsync("cAPI.setClassOff", new { reason = reason ?? string.Empty });
        // Class-off also moves the policy to "Idle", and class-on moves it to "FocusTime".
        _ = SafeNotifyAsync("policy.setMode", new { mode = "Idle", why = "cAPI.setClassOff" });
    }

    public void setClassOn(string teacherClientId) {
        _classOn = true;
        _classOff = false;
        _teacherClientId = teacherClientId ?? string.Empty;
        _ = SafeNotifyAsync("cAPI.setClassOn", new { teacherClientId = _teacherClientId });
        _ = SafeNotifyAsync("policy.setMode", new { mode = "FocusTime", why = "cAPI.setClassOn" });
    }

    public void setIsScreenLocked(bool isScreenLocked) {
        _isScreenLocked = isScreenLocked;
        _ = SafeNotifyAsync("cAPI.setIsScreenLocked", new { isScreenLocked });
    }

    public void setPrograms(string programsJson) {
        _programsJson = programsJson ?? string.Empty;
        _ = SafeNotifyAsync("policy.replacePrograms", new { programsJson = _programsJson });
    }

    public void setProgram(string programJson) {
        // Overwrites the same field as setPrograms, so afterwards programs returns this single
        // program's JSON.
        _programsJson = programJson ?? string.Empty;
        _ = SafeNotifyAsync("policy.upsertProgram", new { programJson = _programsJson });
    }

    public void setProgramconfig(string programconfigJson) {
        _ = SafeNotifyAsync("policy.upsertProgramconfig", new { programconfigJson = programconfigJson ?? string.Empty });
    }

    /// <summary>교사 JWT 토큰 설정.</summary>
    public void setAuthToken(string jwt) {
        // Only the token length is logged, never the token itself.
        _logger.Debug("cAPI.setAuthToken 수신 (length={Len})", jwt?.Length ?? 0);
        // A null or whitespace token sends nothing; removing a token goes through clearAuthToken.
        if (string.IsNullOrWhiteSpace(jwt)) return;
        _ = SafeNotifyAsync("auth.token.set", new { token = jwt });
    }

    /// <summary>교사 JWT 토큰 삭제.</summary>
    public void clearAuthToken() {
        _logger.Debug("cAPI.clearAuthToken 수신");
        _ = SafeNotifyAsync("auth.token.clear", new { });
    }

    // ---- v2에서 더 이상 필요하지 않은 메서드 (no-op) --

    public void setIsScreenShared(bool isScreenShared) {
        // The value is kept for IsScreenShared, but no IPC notification is sent.
        _isScreenShared = isScreenShared;
        _logger.Debug("cAPI.setIsScreenShared called (deprecated) value={Value}", isScreenShared);
    }

    public void setTopMost(string classroomJson) {
        _logger.Debug("cAPI.setTopMost called (deprecated)");
    }

    public void openUrl(string url) {
        _logger.Debug("cAPI.openUrl called (deprecated) url={Url}", url);
    }

    // ---- 상태 스냅샷 접근자 ------------

    public bool ClassOn => _classOn;

    public bool ClassOff => _classOff;

    public bool IsScreenLocked => _isScreenLocked;

    public bool IsScreenShared => _isScreenShared;

    public string teacherClientId => _teacherClientId;

    /// <summary>
    /// Returns the same field as teacherClientId.
    /// </summary>
    public string TeacherClientId => _teacherClientId;

    public string ScreenData => _screenData;

    public string programs => _programsJson;

    public string programconfigs => _programconfigsJson;

    private async Task SafeNotifyAsync(string method, object payload) {
        // Returning here leaves the setter's local field update in place while the notification is
        // lost.
        if (!_pipeClient.IsConnected) {
            _logger.Debug("cAPI {Method} 호출됐으나 IPC 미연결 — 로컬 상태만 기록.", method);
            return;
        }
        try {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            await _pipeClient.SendNotifyAsync(method, payload, CancellationToken.None).ConfigureAwait(false);
        } catch (Exception ex) {
            // Every exception is caught, so the discarded tasks never fault and errors never reach
            // script.
            _logger.Warning(ex, "cAPI {Method} IPC notify 실패 (무시).", method);
        }
    }
}

/// <summary>
/// FOCUSTIME 중 WebView2로 내보낼 실시간 PI의 허용 projection.
/// 이 목록에 없는 PI는 FOCUSTIME JavaScript context에 전달하지 않는다.
/// </summary>
internal static class FocusTimeRealtimePiProjection {
    /// <summary>
    /// The Ordinal comparer makes matching exact and case-sensitive, so "FocusRatio" would be
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> s_approvedKeys = new(StringComparer.Ordinal) {
        "focusRatio",
        "gaze_confidence",
        "gaze_on_screen",
        "head_pose_deviation",
        "blink_rate_per_minute",
        "posture_alignment",
        "face_detected",
        "visual_signal_count",
        "input_speed",
        "interaction_interval",
        "app_switch_frequency",
        "pointer_activity"
    };

    public static IReadOnlyDictionary<string, double> Project(
        IReadOnlyDictionary<string, double>? pis) {
        var projected = new Dictionary<string, double>(StringComparer.Ordinal);
        // A null input yields an empty dictionary instead of throwing.
        if (pis == null) return projected;

        foreach (var (key, value) in pis) {
            // Example: {focusRatio: 0.8, gaze_confidence: NaN, extra: 1} projects to {focusRatio:
            // 0.8}, because NaN and infinities fail IsFinite and unlisted keys are skipped.
            if (s_approvedKeys.Contains(key) && double.IsFinite(value))
                projected[key] = value;
        }

        return projected;
    }
}
