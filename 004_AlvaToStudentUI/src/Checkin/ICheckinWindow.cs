using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// The check-in <see cref="System.Windows.Window"/>, behind a seam so the
/// startup coordinator can be tested without WPF.
/// </summary>
public interface ICheckinWindow
{
    /// <summary>Fires once the wizard reports it has finished.</summary>
    event EventHandler? CheckinCompleted;

    /// <summary>Fires when the window closes.</summary>
    event EventHandler? Closed;

    string SessionId { get; }
    string ClientId { get; }
    string CameraPermissionState { get; }
    string MicrophonePermissionState { get; }
    bool ScreenShareSenderStarted { get; }
    /// <summary>
    /// Result of submitting the finished check-in. Read it after CheckinCompleted fires.
    /// </summary>
    CheckinSubmissionResult SubmissionResult { get; }

    /// <summary>Binds the wizard to the engine's pipe for the given session and client.</summary>
    void BindCheckin(IPipeClient pipe, string sessionId, string clientId);

    /// <summary>
    /// Applies the engine's answer about whether this enrolment consented to
    /// sensor monitoring.
    /// </summary>
    void ApplySensorConsentStatus(JsonElement status);

    /// <summary>
    /// Registers the action the window calls to retry completion, replacing any earlier one.
    /// </summary>
    void SetCompletionRetry(Action retry);

    void Show();

    /// <returns>True when Windows accepted the activation request.</returns>
    bool Activate();

    /// <summary>Close on the controller's terms.</summary>
    void CloseByController();
}

/// <summary>How many display devices Windows currently reports.</summary>
public interface IMonitorCountSource
{
    /// <summary>
    /// Counts at the time of the call, so repeated calls can differ as displays are attached or
    /// removed.
    /// </summary>
    int GetMonitorCount();
}
