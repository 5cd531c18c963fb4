/*
 * Rebuilds check-in progress when a check-in window is restored. CanRestore compares a status JSON
 * object with the local session and client ids. GetResumeRoute turns the saved step text into an
 * entry step, a step after the camera, and a step after the photo. ApplyConsent drops the metrics
 * the student has not agreed to have analyzed.
 */
using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Student.UI.Checkin.Sensors;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>카메라 없이 복구해도 같은 완료 절차로 돌아간다.</summary>
public static class CheckinRestorePolicy
{
    /// <summary>
    /// A null after-camera step or Greeting counts as not resumable, even when the camera guidance
    /// allows going on.
    /// </summary>
    public static bool CanResumeAfterCamera(CheckinStep? afterCamera, DeviceAvailability availability) =>
        afterCamera is not null && afterCamera is not CheckinStep.Greeting
        && CameraGuidancePolicy.CanProceed(availability);

    public static CheckinProgressSnapshot ApplyConsent(CheckinProgressSnapshot progress, bool micAnalysis, bool behaviorAnalysis)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return progress with
        {
            Metrics = progress.Metrics
                .Where(metric => metric.Channel == "voice" ? micAnalysis : behaviorAnalysis)
                .ToArray()
        };
    }

    public static CheckinResumeRoute GetResumeRoute(CheckinProgressSnapshot progress, bool photoAccepted)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var saved = progress.Step switch
        {
            "name" => CheckinStep.Name,
            "school" => CheckinStep.School,
            "typing" => CheckinStep.Typing,
            "stylus" => CheckinStep.Stylus,
            "voice" => CheckinStep.Voice,
            "screenshare" or "done" => CheckinStep.ScreenShare,
            _ => CheckinStep.Greeting
        };
        // Entry is Display only when the saved step is "display"; every other value, unknown ones
        // included, enters at CameraWait.
        var entry = progress.Step == "display" ? CheckinStep.Display : CheckinStep.CameraWait;
        var after = photoAccepted ? saved : CheckinStep.CameraWait;
        // For example, "typing" without an accepted photo gives Typing after the photo and
        // CameraWait after the camera. With an accepted photo, Typing follows the camera and the
        // after-photo step is null.
        return new(entry, after, photoAccepted || saved is CheckinStep.Greeting ? null : saved);
    }

    /// <summary>
    /// The ids must be non-blank and match the JSON strings exactly. The state is compared after
    /// trimming and lowercasing. consentConfirmed must be the JSON literal true, not a string.
    /// </summary>
    public static bool CanRestore(JsonElement status, string? sessionId, string? clientId) =>
        !string.IsNullOrWhiteSpace(sessionId) && !string.IsNullOrWhiteSpace(clientId)
        && Text(status, "sessionId") == sessionId && Text(status, "clientId") == clientId
        && Text(status, "state")?.Trim().ToLowerInvariant() is "waiting" or "active" or "paused"
        && status.TryGetProperty("consentConfirmed", out var consent)
        && consent.ValueKind == JsonValueKind.True;

    private static string? Text(JsonElement status, string name) =>
        status.ValueKind == JsonValueKind.Object && status.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
