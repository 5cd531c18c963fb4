/*
 * Translates inbound Media Server event names into typed kinds through two independent lookup
 * tables, one for classroom and media traffic and one for proctoring traffic. Matching is exact
 * and case-sensitive, and any name not listed, including null, maps to the table's Unknown member
 * instead of throwing. Several names appear in both tables, among them proctoring:view-request,
 * proctoring:view-end, proctoring:settings-update and consent.update. For those names, the
 * resulting kind depends on which method is called. Both methods hold no state.
 */
namespace AlvaTo.Service.Backend;

/// <summary>
/// Maps Media Server inbound event names to typed Service connection events.
/// </summary>
internal static class MediaServerInboundEventPolicy
{
    /// <summary>
    /// Several kinds accept more than one wire name. classroom:consent-updated and consent.update
    /// both yield ConsentUpdated, and the file-link created and removed events both collapse into
    /// FileLinkChanged, so the kind alone cannot tell them apart. media.requestStream maps to
    /// RequestStreamQuality. The proctoring view-request and view-end names yield the monitor
    /// started and stopped kinds here.
    /// </summary>
    public static MediaServerMediaInboundEventKind ResolveMedia(string eventName) =>
        eventName switch
        {
            "classroom:focus-started" =>
                MediaServerMediaInboundEventKind.FocusStarted,
            "classroom:focus-ended" =>
                MediaServerMediaInboundEventKind.FocusEnded,
            "classroom:program-config-updated" =>
                MediaServerMediaInboundEventKind.ProgramConfigUpdated,
            "classroom:forbid-list-updated" =>
                MediaServerMediaInboundEventKind.ForbidListUpdated,
            "classroom:screen-locked" =>
                MediaServerMediaInboundEventKind.ScreenLocked,
            "classroom:screen-unlocked" =>
                MediaServerMediaInboundEventKind.ScreenUnlocked,
            "classroom:class-updated" =>
                MediaServerMediaInboundEventKind.ClassUpdated,
            "classroom:consent-updated" or "consent.update" =>
                MediaServerMediaInboundEventKind.ConsentUpdated,
            "media.requestStream" =>
                MediaServerMediaInboundEventKind.RequestStreamQuality,
            "classroom:file-link-created" or "classroom:file-link-removed" =>
                MediaServerMediaInboundEventKind.FileLinkChanged,
            "proctoring:view-request" =>
                MediaServerMediaInboundEventKind.ProctoringMonitorStarted,
            "proctoring:view-end" =>
                MediaServerMediaInboundEventKind.ProctoringMonitorStopped,
            "proctoring:settings-update" =>
                MediaServerMediaInboundEventKind.ProctoringSettingsUpdated,
            "student-pinned" =>
                MediaServerMediaInboundEventKind.StudentPinned,
            "student-unpinned" =>
                MediaServerMediaInboundEventKind.StudentUnpinned,
            "focustime:quality-changed" =>
                MediaServerMediaInboundEventKind.FocusTimeQualityChanged,
            _ =>
                MediaServerMediaInboundEventKind.Unknown,
        };

    /// <summary>
    /// Aliases collapse here too: proctoring:end and proctoring:force-end both become TerminalEnd,
    /// and monitor-started and view-request both become MonitorStarted. The start-countdown,
    /// extend-time and auto-end-countdown names all become TimerChanged, while
    /// proctoring:timer-sync stays separate as TimerSynced. proctoring:blocklist-changed and
    /// proctoring:blocklist-update map to two different kinds.
    /// </summary>
    public static MediaServerProctoringInboundEventKind ResolveProctoring(
        string eventName) =>
        eventName switch
        {
            "proctoring:start" =>
                MediaServerProctoringInboundEventKind.Start,
            "proctoring:end" or "proctoring:force-end" =>
                MediaServerProctoringInboundEventKind.TerminalEnd,
            "proctoring:session-joined" =>
                MediaServerProctoringInboundEventKind.SessionJoined,
            "proctoring:programs-changed" =>
                MediaServerProctoringInboundEventKind.ProgramsChanged,
            "proctoring:blocklist-changed" =>
                MediaServerProctoringInboundEventKind.BlocklistChanged,
            "proctoring:freeze" =>
                MediaServerProctoringInboundEventKind.Freeze,
            "proctoring:unfreeze" =>
                MediaServerProctoringInboundEventKind.Unfreeze,
            "proctoring:monitor-started" or "proctoring:view-request" =>
                MediaServerProctoringInboundEventKind.MonitorStarted,
            "proctoring:view-end" or "proctoring:monitor-stopped" =>
                MediaServerProctoringInboundEventKind.MonitorStopped,
            "proctoring:settings-update" =>
                MediaServerProctoringInboundEventKind.SettingsUpdated,
            "consent.update" =>
                MediaServerProctoringInboundEventKind.ConsentUpdated,
            "proctoring:url-policy" =>
                MediaServerProctoringInboundEventKind.UrlPolicy,
            "proctoring:blocklist-update" =>
                MediaServerProctoringInboundEventKind.BlocklistUpdated,
            "proctoring:warning" =>
                MediaServerProctoringInboundEventKind.Warning,
            "proctoring:teacher-message" =>
                MediaServerProctoringInboundEventKind.TeacherMessage,
            "proctoring:pause" =>
                MediaServerProctoringInboundEventKind.Pause,
            "proctoring:resume" =>
                MediaServerProctoringInboundEventKind.Resume,
            "proctoring:student-submitted" =>
                MediaServerProctoringInboundEventKind.StudentSubmitted,
            "proctoring:seat-claimed" =>
                MediaServerProctoringInboundEventKind.SeatClaimed,
            "proctoring:timer-sync" =>
                MediaServerProctoringInboundEventKind.TimerSynced,
            "proctoring:start-countdown" or "proctoring:extend-time"
            or "proctoring:auto-end-countdown" =>
                MediaServerProctoringInboundEventKind.TimerChanged,
            _ =>
                MediaServerProctoringInboundEventKind.Unknown,
        };
}
