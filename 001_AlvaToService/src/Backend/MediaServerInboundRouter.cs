using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Media;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Routes the Media Server's inbound socket events (the names <see cref="MediaServerInboundEventPolicy"/>
/// knows) to the payload policies, then to the session context, the policy engine and the local
/// IPC clients. Subscriptions are made on the channel when the router is built; events for
/// another student, a stale session or during emergency recovery are dropped.
/// </summary>
public sealed class MediaServerInboundRouter
{
    /// <summary>Extra wait after an auto-end countdown before the end is forced locally.</summary>
    public static readonly TimeSpan AutoEndSafetyGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only these names are subscribed. An event name missing here never reaches RouteAsync from
    /// the channel.
    /// </summary>
    private static readonly string[] EventNames =
    [
        "classroom:focus-started", "classroom:focus-ended", "classroom:program-config-updated",
        "classroom:forbid-list-updated", "classroom:screen-locked", "classroom:screen-unlocked",
        "classroom:class-updated", "classroom:consent-updated", "consent.update", "media.requestStream",
        "classroom:file-link-created", "classroom:file-link-removed", "student-pinned", "student-unpinned",
        "focustime:quality-changed", "proctoring:start", "proctoring:end", "proctoring:force-end",
        "proctoring:session-joined", "proctoring:programs-changed", "proctoring:blocklist-changed",
        "proctoring:freeze", "proctoring:unfreeze", "proctoring:monitor-started", "proctoring:view-request",
        "proctoring:view-end", "proctoring:monitor-stopped", "proctoring:settings-update",
        "proctoring:url-policy", "proctoring:blocklist-update", "proctoring:warning",
        "proctoring:teacher-message", "proctoring:pause", "proctoring:resume",
        "proctoring:student-submitted", "proctoring:seat-claimed", "proctoring:timer-sync",
        "proctoring:start-countdown", "proctoring:extend-time", "proctoring:auto-end-countdown",
    ];

    /// <summary>
    /// Guards _mediaPolicy, _web, _lastEndedSessionId and _classActive across concurrently routed
    /// events.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILocalIpcServer _ipc;
    private readonly PolicyEngine _policy;
    private readonly ProctoringSessionContext _sessions;
    private readonly Serilog.ILogger _logger;
    private readonly ProctoringAnalysisSettings? _analysisSettings;
    private readonly ProctoringProgramPolicySynchronizer? _programs;
    private readonly ProctoringWebPolicySynchronizer? _webPolicy;
    private readonly StreamQualityController? _streamQuality;
    private readonly Func<string?>? _activePeerId;
    private readonly TimeProvider _time;
    private ProctoringMediaControlPolicy _mediaPolicy = ProctoringMediaControlPolicy.Default;
    private WebControlState _web = new(null, null, null, [], false);
    private string? _lastEndedSessionId;
    private bool _classActive;

    /// <summary>
    /// Serves program-config refresh requests (the group id, possibly empty) through the LMS REST
    /// path. Without it, the request is passed to the local clients with the group id only.
    /// </summary>
    public Func<string, CancellationToken, Task>? ProgramconfigRefreshRequestedAsync { get; set; }

    /// <summary>A teacher asked to watch this student's streams.</summary>
    public event EventHandler<MonitorStartedEventArgs>? MonitorStarted;

    /// <summary>A teacher stopped watching.</summary>
    public event EventHandler<MonitorStoppedEventArgs>? MonitorStopped;

    /// <summary>The teacher/student media control policy of the session changed.</summary>
    public event EventHandler<ProctoringMediaPolicyChangedEventArgs>? MediaPolicyChanged;

    public MediaServerInboundRouter(
        MediaServerChannel channel,
        ILocalIpcServer ipc,
        PolicyEngine policy,
        ProctoringSessionContext sessions,
        Serilog.ILogger logger,
        ProctoringAnalysisSettings? analysisSettings = null,
        ProctoringProgramPolicySynchronizer? programs = null,
        ProctoringWebPolicySynchronizer? webPolicy = null,
        StreamQualityController? streamQuality = null,
        Func<string?>? activePeerId = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<MediaServerInboundRouter>();
        _analysisSettings = analysisSettings;
        _programs = programs;
        _webPolicy = webPolicy;
        _streamQuality = streamQuality;
        _activePeerId = activePeerId;
        _time = timeProvider ?? TimeProvider.System;
        foreach (var eventName in EventNames)
        {
            // The lambda captures this iteration's eventName, so each subscription routes its own
            // name. Subscribing last means every field is set before any event can arrive. Channel
            // deliveries pass CancellationToken.None, so RouteAsync never rethrows cancellation
            // for them.
            channel.Subscribe(eventName, payload => RouteAsync(eventName, payload, CancellationToken.None));
        }
    }

    /// <summary>
    /// Tells the local clients the screen-lock state the REST snapshot reported.
    /// </summary>
    public Task NotifyScreenLockFromRestAsync(bool locked)
        => BroadcastAsync("screen.lock.changed", new { locked, reason = "rest.active-classroom" }, CancellationToken.None);

    /// <summary>
    /// Handles one inbound event. A name known to both maps is handled as a proctoring event.
    /// Failures are logged, never thrown back to the socket.
    /// </summary>
    internal async Task RouteAsync(string eventName, JsonElement payload, CancellationToken ct)
    {
        // Checked before the try, so during emergency recovery every event is dropped, including
        // ends.
        if (_policy.IsEmergencyRecovery)
        {
            _logger.Debug("Inbound {Event} ignored during emergency recovery", eventName);
            return;
        }

        try
        {
            // A proctoring match wins, so a name both maps know never reaches RouteMediaAsync.
            var proctoring = MediaServerInboundEventPolicy.ResolveProctoring(eventName);
            if (proctoring != MediaServerProctoringInboundEventKind.Unknown)
            {
                await RouteProctoringAsync(proctoring, eventName, payload, ct).ConfigureAwait(false);
                return;
            }

            var media = MediaServerInboundEventPolicy.ResolveMedia(eventName);
            await RouteMediaAsync(media, eventName, payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Inbound media server event failed event={Event}", eventName);
        }
    }

    private async Task RouteMediaAsync(
        MediaServerMediaInboundEventKind kind, string eventName, JsonElement payload, CancellationToken ct)
    {
        switch (kind)
        {
            case MediaServerMediaInboundEventKind.FocusStarted:
                ApplyFocus(ClassroomFocusPayloadPolicy.ResolveStarted(payload));
                break;
            case MediaServerMediaInboundEventKind.FocusEnded:
                ApplyFocus(ClassroomFocusPayloadPolicy.ResolveEnded(payload));
                break;
            case MediaServerMediaInboundEventKind.ProgramConfigUpdated:
            case MediaServerMediaInboundEventKind.ForbidListUpdated:
            case MediaServerMediaInboundEventKind.ClassUpdated:
                await RequestProgramconfigRefreshAsync(ProgramConfigRefreshPayloadPolicy.Resolve(payload).GroupId, ct)
                    .ConfigureAwait(false);
                break;
            case MediaServerMediaInboundEventKind.ScreenLocked:
            case MediaServerMediaInboundEventKind.ScreenUnlocked:
                await BroadcastAsync("screen.lock.changed",
                    new { locked = kind == MediaServerMediaInboundEventKind.ScreenLocked, reason = eventName }, ct)
                    .ConfigureAwait(false);
                break;
            case MediaServerMediaInboundEventKind.ConsentUpdated:
                await BroadcastConsentAsync(_sessions.Current?.SessionId, eventName, payload, ct).ConfigureAwait(false);
                break;
            case MediaServerMediaInboundEventKind.RequestStreamQuality:
            case MediaServerMediaInboundEventKind.StudentPinned:
            case MediaServerMediaInboundEventKind.StudentUnpinned:
                // Without a quality controller, or for a request aimed at another target, nothing
                // changes. Unpinning releases the boost; the other two request it.
                if (_streamQuality is null || !MediaServerTargetingPolicy.ShouldApplyTargetedStreamQualityRequest(payload, KnownLocalTargets()))
                    break;
                if (kind == MediaServerMediaInboundEventKind.StudentUnpinned) _streamQuality.ReleasePriorityBoost(eventName);
                else _streamQuality.RequestPriorityBoost(eventName);
                break;
            case MediaServerMediaInboundEventKind.FocusTimeQualityChanged:
                if (_streamQuality is null || !MediaServerTargetingPolicy.ShouldApplyTargetedStreamQualityRequest(payload, KnownLocalTargets()))
                    break;
                var command = FocusTimeQuality(payload);
                if (command == FocusTimeQualityCommand.RequestPriorityBoost) _streamQuality.RequestPriorityBoost(eventName);
                else if (command == FocusTimeQualityCommand.ReleasePriorityBoost) _streamQuality.ReleasePriorityBoost(eventName);
                break;
            default:
                // Proctoring views and settings resolve as proctoring events first; file links
                // need no local action.
                _logger.Debug("Inbound {Event} needs no local action", eventName);
                break;
        }
    }

    /// <summary>
    /// The teacher's focus-time quality: "high" asks for the priority boost, any other quality
    /// releases it, and a payload without one changes nothing.
    /// </summary>
    private static FocusTimeQualityCommand FocusTimeQuality(JsonElement payload) =>
        MediaServerPayloadSourcePolicy.TryGetString(payload, "quality", true) switch
        {
            null => FocusTimeQualityCommand.None,
            var quality when quality.Equals("high", StringComparison.OrdinalIgnoreCase) => FocusTimeQualityCommand.RequestPriorityBoost,
            _ => FocusTimeQualityCommand.ReleasePriorityBoost,
        };

    private async Task RouteProctoringAsync(
        MediaServerProctoringInboundEventKind kind, string eventName, JsonElement payload, CancellationToken ct)
    {
        // Resolved once, before this event updates the session. For Start and SessionJoined the
        // targets therefore reflect the session before this event.
        var known = KnownLocalTargets();
        switch (kind)
        {
            case MediaServerProctoringInboundEventKind.Start:
            case MediaServerProctoringInboundEventKind.SessionJoined:
                if (!MediaServerTargetingPolicy.ShouldApplyProctoringSessionEnvelope(payload, known)) return;
                // Start always records "active". A join takes the state the payload reports, which
                // may be "ended".
                var state = kind == MediaServerProctoringInboundEventKind.Start
                    ? "active"
                    : ProctoringSessionJoinedStatePolicy.Normalize(payload);
                var update = ProctoringSessionContextPayloadPolicy.Resolve(payload, state, eventName);
                if (state == "ended")
                {
                    await EndSessionAsync(update.SessionId, eventName, ct).ConfigureAwait(false);
                    return;
                }
                // A start or join naming the session that just ended is dropped, so a late echo
                // cannot reopen it. A joined state of "ended" was already sent to EndSessionAsync
                // above.
                if (ProctoringSessionEventPolicy.ShouldIgnoreRecentlyEndedSession(update.SessionId, _lastEndedSessionId)) return;
                await ApplySessionAsync(update, ct, refreshPrograms: kind == MediaServerProctoringInboundEventKind.Start)
                    .ConfigureAwait(false);
                if (kind == MediaServerProctoringInboundEventKind.Start && _webPolicy is not null)
                    await _webPolicy.RefreshAsync(ct).ConfigureAwait(false);
                return;
            case MediaServerProctoringInboundEventKind.TerminalEnd:
                if (!MediaServerTargetingPolicy.ShouldApplyProctoringSessionEnvelope(payload, known)) return;
                await EndSessionAsync(MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"), eventName, ct)
                    .ConfigureAwait(false);
                return;
        }

        // Every other event belongs to the current session; one naming another session is stale.
        // An ended session is no longer current, so one naming it is stale as the last ended.
        var eventSessionId = MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId");
        var current = _sessions.Current;
        // A current session already marked ended counts as no session, so only an event naming no
        // session, or the last ended one, can pass the checks below.
        var currentSessionId = string.Equals(current?.State, "ended", StringComparison.OrdinalIgnoreCase) ? null : current?.SessionId;
        if (ProctoringSessionEventPolicy.IsStaleSessionId(eventSessionId, currentSessionId, _lastEndedSessionId) ||
            ProctoringSessionEventPolicy.ShouldIgnoreMissingCurrentSession(eventSessionId, currentSessionId is not null))
        {
            _logger.Debug("Inbound {Event} ignored for a stale session", eventName);
            return;
        }

        switch (kind)
        {
            case MediaServerProctoringInboundEventKind.Pause:
            case MediaServerProctoringInboundEventKind.Resume:
                if (!MediaServerTargetingPolicy.ShouldApplyProctoringSessionEnvelope(payload, known)) return;
                var fields = ProctoringSessionStatePayloadPolicy.Resolve(
                    payload, kind == MediaServerProctoringInboundEventKind.Pause ? "paused" : "active", eventName);
                await ApplySessionAsync(new ProctoringSessionContextUpdate(
                    fields.SessionId, null, null, null, null, fields.State, fields.Reason), ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.StudentSubmitted:
                if (!MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known)) return;
                var submitted = ProctoringStudentSubmittedPayloadPolicy.Resolve(payload, eventName);
                // Recorded directly rather than through ApplySessionAsync, so a submission never
                // changes the policy mode. The broadcast carries the unlocking teacher's id.
                _sessions.Update(submitted.SessionId, null, null, null, null, submitted.State, submitted.Reason, _time.GetUtcNow());
                await BroadcastSessionStateAsync(submitted.UnlockTeacherId, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.SeatClaimed:
                if (!MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known)) return;
                await BroadcastAsync("proctoring.seat-claimed", ProctoringSeatClaimedPayloadPolicy.Resolve(payload, eventName), ct)
                    .ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.Freeze:
            case MediaServerProctoringInboundEventKind.Unfreeze:
                if (!MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known)) return;
                await BroadcastAsync("screen.lock.changed",
                    new { locked = kind == MediaServerProctoringInboundEventKind.Freeze, reason = eventName }, ct)
                    .ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.MonitorStarted:
                // No targeting check here. The args are resolved with the current media policy,
                // and a handler exception is logged by RouteAsync.
                MonitorStarted?.Invoke(this, ProctoringMonitorStartedPayloadPolicy.Resolve(eventName, payload, _mediaPolicy));
                break;
            case MediaServerProctoringInboundEventKind.MonitorStopped:
                MonitorStopped?.Invoke(this, ProctoringMonitorStoppedPayloadPolicy.Resolve(eventName, payload));
                break;
            case MediaServerProctoringInboundEventKind.SettingsUpdated:
                if (!MediaServerTargetingPolicy.ShouldApplyProctoringSessionEnvelope(payload, known)) return;
                await ApplySettingsAsync(payload, eventName, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.ConsentUpdated:
                if (!MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known)) return;
                await BroadcastConsentAsync(eventSessionId ?? current?.SessionId, eventName, payload, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.UrlPolicy:
                if (!MediaServerTargetingPolicy.ShouldApplyExplicitlyTargetedEnvelope(payload, known)) return;
                // _web is only ever replaced whole, so this single read gives one consistent
                // snapshot to merge with.
                var web = _web;
                var url = ProctoringUrlPolicyPayloadPolicy.Resolve(payload, web.BlockAllWeb, web.PinnedUrl, web.RequireExactPinnedUrl);
                // A payload without a resolvable mode changes nothing.
                if (url.Mode is not { } mode) return;
                await ApplyWebControlAsync(mode, url.BlockAllWeb, url.PinnedUrl, url.AllowedDomains,
                    url.AllowedPolicyDomains, url.BlockedDomains, url.RequireExactPinnedUrl, eventName, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.BlocklistUpdated:
                if (!MediaServerTargetingPolicy.ShouldApplyExplicitlyTargetedEnvelope(payload, known)) return;
                var previous = _web;
                var blocklist = ProctoringBlocklistUpdatePolicy.Resolve(payload, previous.Mode, previous.BlockAllWeb,
                    previous.PinnedUrl ?? string.Empty, previous.AllowedDomains, previous.RequireExactPinnedUrl);
                // The realtime blocked list is updated before the merged web control is applied.
                _webPolicy?.UpdateRealtimeBlockedUrls(blocklist.BlockedDomains);
                await ApplyWebControlAsync(blocklist.Mode, blocklist.BlockAllWeb, blocklist.PinnedUrl, blocklist.AllowedDomains,
                    blocklist.AllowedPolicyDomains ?? [], blocklist.BlockedDomains, blocklist.RequireExactPinnedUrl, eventName, ct)
                    .ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.BlocklistChanged:
                // No refresh without a synchronizer.
                if (_webPolicy is not null) await _webPolicy.RefreshAsync(ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.ProgramsChanged:
                if (_programs is not null)
                {
                    // A missing generation is passed as null.
                    await _programs.RefreshAsync(MediaServerPayloadSourcePolicy.TryGetInt64(payload, "generation"), ct)
                        .ConfigureAwait(false);
                }
                break;
            case MediaServerProctoringInboundEventKind.Warning:
                if (MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known) &&
                    ProctoringWarningPayloadPolicy.TryResolve(payload, out var warning))
                    await BroadcastAsync("proctoring.warning.received", warning, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.TeacherMessage:
                if (MediaServerTargetingPolicy.ShouldApplyTargetedProctoringEvent(payload, known) &&
                    ProctoringTeacherMessagePayloadPolicy.TryResolve(payload, out var message))
                    await BroadcastAsync("proctoring.teacher-message.received", message, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.TimerSynced:
                // Timer sync has no targeting check, only a payload that resolves.
                if (ProctoringTimerSyncedPayloadPolicy.TryResolve(eventName, payload, out var synced))
                    await BroadcastAsync("proctoring.timer.synced", synced, ct).ConfigureAwait(false);
                break;
            case MediaServerProctoringInboundEventKind.TimerChanged:
                if (!ProctoringTimerChangedPayloadPolicy.TryResolve(eventName, payload, out var timer)) break;
                await BroadcastAsync("proctoring.timer.changed", timer, ct).ConfigureAwait(false);
                // Fire-and-forget: each auto-end countdown starts its own timer and earlier ones
                // are not cancelled. The elapsed policy decides after the wait whether the end
                // still applies.
                if (ProctoringAutoEndSafetySchedulePolicy.Resolve(timer, AutoEndSafetyGrace) is { } schedule)
                    _ = AutoEndAfterAsync(schedule);
                break;
        }
    }

    private void ApplyFocus(ClassroomFocusPayloadFields focus)
    {
        lock (_gate) _classActive = focus.ClassActive;
        // A running exam keeps Proctoring; class focus only changes the mode outside it.
        if (_policy.Mode != PolicyMode.Proctoring) _policy.SetMode(focus.Mode, focus.Reason);
    }

    private async Task RequestProgramconfigRefreshAsync(string? groupId, CancellationToken ct)
    {
        // Copied once, so a concurrent set to null between the check and the call cannot throw.
        var refresh = ProgramconfigRefreshRequestedAsync;
        if (refresh is not null)
        {
            // A missing group id is passed as empty; the broadcast below keeps it null.
            await refresh(groupId ?? string.Empty, ct).ConfigureAwait(false);
            return;
        }

        await BroadcastAsync("programconfig.refresh-requested", new { groupId }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the session and enters Proctoring once it is active. Leaving Proctoring only
    /// happens on a terminal end. With <paramref name="refreshPrograms"/> the session's program
    /// list is fetched and applied before the mode changes, so the process guard never judges
    /// Proctoring without it.
    /// </summary>
    private async Task ApplySessionAsync(ProctoringSessionContextUpdate update, CancellationToken ct, bool refreshPrograms = false)
    {
        _sessions.Update(update.SessionId, update.ClientId, update.GroupId, update.StudentId, update.TeacherId,
            update.State, update.Reason, _time.GetUtcNow());
        if (refreshPrograms && _programs is not null) await _programs.RefreshAsync(ct: ct).ConfigureAwait(false);
        // Read back after Update. Only an "active" state enters Proctoring; this method never
        // leaves it.
        var session = _sessions.Current;
        if (session is not null && string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase) &&
            _policy.Mode != PolicyMode.Proctoring)
        {
            // SetModeWithinTransition needs the transition held; disposing it at the end of the
            // block releases it.
            using var transition = await _policy.AcquireModeTransitionAsync(ct).ConfigureAwait(false);
            _policy.SetModeWithinTransition(PolicyMode.Proctoring, update.Reason ?? "proctoring", proctoringSessionIdentity: session.SessionId);
        }
        // Broadcast even when the mode did not change.
        await BroadcastSessionStateAsync(null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends the current session: marks it ended, leaves Proctoring for FocusTime or Idle and
    /// releases the install lock. A stale end for another session is ignored.
    /// </summary>
    private async Task EndSessionAsync(string? eventSessionId, string reason, CancellationToken ct)
    {
        var current = _sessions.Current;
        // The stale check uses the raw current id, even when that session is already ended.
        if (ProctoringSessionEventPolicy.IsStaleSessionId(eventSessionId, current?.SessionId, _lastEndedSessionId)) return;
        var sessionId = ProctoringSessionEventPolicy.NormalizeSessionId(eventSessionId) ?? current?.SessionId;
        bool classActive;
        lock (_gate)
        {
            // When neither the event nor the current session names an id, the previous last-ended
            // id stays.
            _lastEndedSessionId = sessionId ?? _lastEndedSessionId;
            // The stored web state is cleared, so the next session's url-policy and blocklist
            // merges start from empty defaults.
            _web = new(null, null, null, [], false);
            // Read under the same lock as the writes in ApplyFocus, so the end target matches the
            // latest class focus.
            classActive = _classActive;
        }
        // The current session's own id is marked ended, even when the event named a normalized id.
        if (current is not null)
            _sessions.Update(current.SessionId, null, null, null, null, "ended", reason, _time.GetUtcNow());

        using (await _policy.AcquireModeTransitionAsync(ct).ConfigureAwait(false))
        {
            // The install lock is released only when this end actually left Proctoring.
            if (_policy.Mode == PolicyMode.Proctoring &&
                _policy.SetModeWithinTransition(ProctoringEndTargetPolicy.Resolve(classActive), reason, allowProctoringExit: true))
                _policy.ConfirmProctoringEnded(reason);
        }
        await BroadcastSessionStateAsync(null, ct).ConfigureAwait(false);
    }

    private async Task AutoEndAfterAsync(ProctoringAutoEndSafetySchedule schedule)
    {
        try
        {
            // Waits on the injected TimeProvider, so a test clock can advance it.
            await Task.Delay(schedule.Delay, _time).ConfigureAwait(false);
            var decision = ProctoringAutoEndSafetyElapsedPolicy.Resolve(
                schedule.SessionId, _policy.Mode, _sessions.Current?.SessionId, _lastEndedSessionId);
            if (decision == ProctoringAutoEndSafetyElapsedDecision.ApplyEnd)
                await EndSessionAsync(schedule.SessionId, "proctoring:auto-end-safety", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Proctoring auto-end safety failed session={SessionId}", schedule.SessionId);
        }
    }

    /// <summary>
    /// Applies session settings: media control policy, analysis toggles and web control.
    /// </summary>
    private async Task ApplySettingsAsync(JsonElement payload, string reason, CancellationToken ct)
    {
        ProctoringMediaControlPolicy previous, next;
        // Read and replace under the gate so two settings events cannot both start from the same
        // previous policy and lose one change. The event is raised outside the lock.
        lock (_gate)
        {
            previous = _mediaPolicy;
            next = _mediaPolicy = ProctoringMediaControlPolicy.FromPayload(payload, previous);
        }
        if (next != previous)
            MediaPolicyChanged?.Invoke(this, new ProctoringMediaPolicyChangedEventArgs(previous, next, _sessions.Current?.SessionId));

        // Settings may be a nested object or a JSON string holding one. Without either, the
        // top-level payload is read instead.
        var hasSettings = MediaServerPayloadSourcePolicy.TryGetObjectOrJsonEncodedObject(
            payload, "settings", out var settings, out var settingsDocument);
        // When settings arrived as a JSON-encoded string, root reads from this parsed document.
        // Everything that reads root must stay inside this block. A null document is allowed here.
        using (settingsDocument)
        {
            var root = hasSettings ? settings : payload;
            _analysisSettings?.Apply(root);
            _webPolicy?.UpdateSettings(root);
            var decision = ProctoringSessionSettingsApplicationPolicy.Resolve(
                ProctoringWebControlSettingsPolicy.Resolve(root), false, false, false);
            if (decision is { Action: ProctoringSessionSettingsApplicationAction.ApplyWebSettings, WebSettings: { } web })
            {
                await ApplyWebControlAsync(web.Mode, web.BlockAllWeb, web.PinnedUrl, web.AllowedBroadcastDomains,
                    web.AllowedPolicyDomains, web.BlockedDomains, web.RequireExactPinnedUrl, reason, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Stores the web control, hands it to the policy engine's proctoring projection and tells the
    /// local clients.
    /// </summary>
    private async Task ApplyWebControlAsync(
        ProctoringWebPolicyMode mode, bool? blockAllWeb, string? pinnedUrl, string[] allowedDomains,
        string[] allowedPolicyDomains, string[] blockedDomains, bool requireExactPinnedUrl, string reason,
        CancellationToken ct)
    {
        // Only the stored state is written under the gate; the engine and broadcast calls run
        // outside it.
        lock (_gate) _web = new(mode, blockAllWeb, pinnedUrl, allowedDomains, requireExactPinnedUrl);
        _policy.SetProctoringWebPolicyMode(mode, reason);
        _policy.ReplaceProctoringDomains(blockedDomains, allowedPolicyDomains);
        await BroadcastAsync("proctoring.web-control.changed", new
        {
            sessionId = _sessions.Current?.SessionId,
            mode = ProctoringWebPolicyModeWirePolicy.ToWireName(mode),
            blockAllWeb = blockAllWeb == true,
            pinnedUrl,
            requireExactPinnedUrl,
            allowedDomains,
            blockedDomains,
            reason,
        }, ct).ConfigureAwait(false);
    }

    private Task BroadcastSessionStateAsync(string? unlockTeacherId, CancellationToken ct)
    {
        var session = _sessions.Current;
        if (session is null) return Task.CompletedTask;
        return BroadcastAsync("proctoring.session-state.changed", new
        {
            sessionId = session.SessionId,
            clientId = session.ClientId,
            groupId = session.GroupId,
            studentId = session.StudentId,
            teacherId = session.TeacherId,
            state = session.State,
            reason = session.Reason,
            unlockTeacherId,
        }, ct);
    }

    /// <summary>
    /// Tells the local clients the consent flags the backend event set, flat as the
    /// <see cref="Consent"/> they read, beside the session and the event name.
    /// </summary>
    private Task BroadcastConsentAsync(string? sessionId, string eventName, JsonElement payload, CancellationToken ct)
    {
        // A JSON null payload gives null here, the reads below throw, and RouteAsync logs the
        // failure.
        var consent = payload.Deserialize<Consent>(RpcEnvelopeExtensions.CamelCaseOptions)!;
        return BroadcastAsync("consent.updated", new
        {
            sessionId, reason = eventName, consent.CameraAnalysis, consent.MicAnalysis, consent.SensorRawUpload,
            consent.BehaviorReporting, consent.CameraStream, consent.MicStream,
        }, ct);
    }

    private Task BroadcastAsync<T>(string method, T payload, CancellationToken ct)
        => _ipc.BroadcastEventAsync(Guid.NewGuid().ToString("N").WithParams(RpcKind.Event, method, payload), ct);

    private IReadOnlySet<string> KnownLocalTargets()
        => MediaServerKnownLocalTargetIdsPolicy.Resolve(_sessions.Current, _activePeerId?.Invoke());

    /// <summary>
    /// Only the fields later merges need. Policy and blocked domains go to the engine only.
    /// </summary>
    private sealed record WebControlState(
        ProctoringWebPolicyMode? Mode,
        bool? BlockAllWeb,
        string? PinnedUrl,
        string[] AllowedDomains,
        bool RequireExactPinnedUrl);
}
