/*
 * Wraps another proctoring channel and decides, just before anything reaches it, whether an
 * outgoing event may be sent. EmitProctoringAsync serializes the payload to JSON and checks it
 * against the current session, the event kind, the analysis settings and consent. It then either
 * forwards the event through SendObservedAsync or returns a faulted task through Rejected. Plain
 * violations also pass through a per-type cooldown table guarded by one lock. That table is
 * emptied when the observation scopes report a lifecycle change, and a generation captured at the
 * start of each call is compared again before sending.
 */
using System.Diagnostics;
using System.Text.Json;
using AlvaTo.Common.Bridge;

namespace AlvaTo.Service.Backend;

/// <summary>서버 전송 직전 체감 알림과 기존 proctoring 계약을 판정한다.</summary>
public sealed class NativeProctoringEventChannel : IProctoringEventChannel
{
	/// <summary>
	/// Minimum gap between two sent violations of the same type; for example, a send at 0 s blocks
	/// that type until the elapsed time reaches 3 s.
	/// </summary>
	private static readonly TimeSpan ObservationCooldown = TimeSpan.FromSeconds(3);
	private readonly IProctoringEventChannel _transport;
	private readonly ProctoringSessionContext _session;
	private readonly Func<Consent> _consent;
	private readonly NativeObservationScopes _scopes;
	private readonly Serilog.ILogger? _logger;
	private readonly TimeProvider _time;
	private readonly NativeProctoringDeviceStatus? _deviceStatus;
	/// <summary>
	/// Guards _deliveries and _deliveryGeneration; the transport call itself always runs outside
	/// this lock.
	/// </summary>
	private readonly object _deliveryGate = new();
	/// <summary>
	/// Per-type cooldown state keyed by the event type string under ordinal comparison, so types
	/// that differ only in case get separate entries.
	/// </summary>
	private readonly Dictionary<string, DeliveryState> _deliveries = new(StringComparer.Ordinal);
	/// <summary>
	/// Scope generation the table was last filled under; a mismatch means the entries belong to an
	/// older lifecycle and must be discarded.
	/// </summary>
	private (long Session, long Consent, long Settings) _deliveryGeneration;
	/// <summary>
	/// Counter shared by every send, incremented atomically so the admitted, completed and failed
	/// log lines of one attempt can be matched.
	/// </summary>
	private long _attempt;

	public NativeProctoringEventChannel(
		IProctoringEventChannel transport,
		ProctoringSessionContext session,
		Func<Consent> consent,
		NativeObservationScopes scopes,
		Serilog.ILogger? logger = null,
		TimeProvider? timeProvider = null,
		NativeProctoringDeviceStatus? deviceStatus = null)
	{
		_scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
		_transport = transport ?? throw new ArgumentNullException(nameof(transport));
		_session = session ?? throw new ArgumentNullException(nameof(session));
		_consent = consent ?? throw new ArgumentNullException(nameof(consent));
		_logger = logger?.ForContext<NativeProctoringEventChannel>();
		_time = timeProvider ?? TimeProvider.System;
		_deviceStatus = deviceStatus;
		// Lifecycle changes empty the cooldown table at once, rather than waiting for the next
		// violation to notice the new generation.
		_scopes.LifecycleChanged += OnLifecycleChanged;
	}

	/// <summary>
	/// Rejections come back as a faulted task, not a synchronous throw; only cancellation and a
	/// null payload throw directly. Suppressed violations complete successfully without being sent.
	/// </summary>
	public Task EmitProctoringAsync(string eventName, object payload, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(payload);
		// Captured before any checks, so a lifecycle change that happens during validation is
		// caught later and rejected as lifecycle_changed.
		var generation = _scopes.GetGeneration();
		// The transport receives this JSON element, not the original payload object.
		var message = JsonSerializer.SerializeToElement(payload);
		var session = _session.Current;
		// Every kind needs this event name, a live session with non-blank ids, and matching
		// sessionId and clientId string fields in the payload; Text yields null for missing or
		// non-string fields, so such payloads fail here. Passing also proves message is a JSON
		// object for the lookups below.
		if (!string.Equals(eventName, "proctoring:event", StringComparison.Ordinal) ||
			session is null || string.IsNullOrWhiteSpace(session.SessionId) ||
			string.IsNullOrWhiteSpace(session.ClientId) ||
			!string.Equals(Text(message, "sessionId"), session.SessionId, StringComparison.Ordinal) ||
			!string.Equals(Text(message, "clientId"), session.ClientId, StringComparison.Ordinal))
		{
			return Rejected("session_mismatch");
		}

		// Heartbeats and violations require active; paused is accepted only for the ready and
		// check-in messages below.
		var active = string.Equals(
			session.State, "active", StringComparison.OrdinalIgnoreCase);
		var proctoring = active || string.Equals(
			session.State, "paused", StringComparison.OrdinalIgnoreCase);
		var type = Text(message, "messageType");
		// Device status heartbeats are judged only by the device status source and skip the
		// session state, consent and generation checks.
		if (type is "PROCTOR_HEARTBEAT" &&
			message.TryGetProperty("data", out var heartbeat) &&
			Text(heartbeat, "type") == "DEVICE_STATUS")
		{
			var status = _deviceStatus;
			return status is null || !status.IsCurrent(payload)
				? Rejected("device_status_not_current")
				: SendObservedAsync(eventName, message, ct);
		}
		// Ready and check-in completion are accepted while waiting, active or paused, the same
		// states NativeProctoringReadyReporter.CanReport allows.
		if (type is "PROCTOR_READY" or "PROCTOR_CHECKIN_COMPLETE")
		{
			return proctoring || string.Equals(
				session.State, "waiting", StringComparison.OrdinalIgnoreCase)
				? SendObservedAsync(eventName, message, ct)
				: Rejected("session_closed");
		}
		if (type is not ("PROCTOR_HEARTBEAT" or "PROCTOR_VIOLATION"))
		{
			return Rejected("event_not_supported");
		}
		if (type == "PROCTOR_HEARTBEAT")
		{
			// A behavior heartbeat needs an active session, behavior reporting consent, and a
			// scope that recognizes the payload.
			if (!active || !_consent().BehaviorReporting || _scopes.Read(payload) is null)
			{
				return Rejected("heartbeat_not_current");
			}
			// Generation is read again after the checks; any change since the call began rejects
			// the heartbeat.
			var current = _scopes.GetGeneration();
			return current != generation
				? Rejected("lifecycle_changed")
				: SendObservedAsync(eventName, message, ct);
		}
		// Violations must carry an object in data; every type lookup below reads from it.
		if (!active || !message.TryGetProperty("data", out var data) ||
			data.ValueKind != JsonValueKind.Object)
		{
			return Rejected("observation_not_active");
		}
		// The behavior observation kinds are refused as violations, whichever of type,
		// detectionType or violationType names them.
		if (AnyType(data, type =>
			type is "BEHAVIOR_OBSERVATION" or "BEHAVIOR_CONTEXT_SEQUENCE"))
		{
			return Rejected("nonstandard_behavior_event");
		}
		// Consent is read once here, so the behavior and sensor checks below judge the same
		// snapshot.
		var consent = _consent();
		// Every type field present must be enabled in the analysis settings; for example, a
		// data.type of USB_CONNECTED is rejected while ExternalStorageMonitor is off.
		if (AnyType(data, type => !SettingAllows(type, _scopes.AnalysisSettings)))
		{
			return Rejected("analysis_setting_disabled");
		}
		// Camera and voice types count as behavior, so they also need behavior reporting consent
		// and a matching scope, on top of the sensor consent checked next.
		if (AnyType(data, IsBehavior) &&
			(!consent.BehaviorReporting || _scopes.Read(payload) is null))
		{
			return Rejected("reporting_consent_required");
		}
		if ((AnyType(data, IsCamera) && !consent.CameraAnalysis) ||
			(AnyType(data, IsVoice) && !consent.MicAnalysis))
		{
			return Rejected("sensor_consent_required");
		}
		// Contract camera events, judged on data.type alone, bypass the cooldown table and only
		// repeat the generation check.
		if (NativeProctoringCameraEventContract.IsCameraEvent(Text(data, "type")))
		{
			var current = _scopes.GetGeneration();
			return current != generation
				? Rejected("lifecycle_changed")
				: SendObservedAsync(eventName, message, ct);
		}
		// All remaining violations are rate limited per type.
		return SendWithCooldown(eventName, message, data, generation, ct);
	}

	/// <summary>
	/// Clearing here and stamping the new generation means SendWithCooldown does not need to clear
	/// the table again for this change.
	/// </summary>
	private void OnLifecycleChanged(object? sender, EventArgs args)
	{
		lock (_deliveryGate)
		{
			_deliveries.Clear();
			_deliveryGeneration = _scopes.GetGeneration();
		}
	}

	/// <summary>
	/// Reserves a per-type slot under the lock, then sends outside it. The key prefers type, then
	/// violationType, then detectionType, so violations carrying none of these share a single
	/// UNKNOWN slot.
	/// </summary>
	private Task SendWithCooldown(
		string eventName,
		JsonElement message,
		JsonElement data,
		(long Session, long Consent, long Settings) generation,
		CancellationToken ct)
	{
		var type = Text(data, "type") ??
			Text(data, "violationType") ??
			Text(data, "detectionType") ??
			"UNKNOWN";
		DeliveryState state;
		lock (_deliveryGate)
		{
			// Checked again inside the lock, so the generation test and the table update happen as
			// one step.
			var current = _scopes.GetGeneration();
			if (current != generation)
			{
				return Rejected("lifecycle_changed");
			}
			// Covers a generation change that OnLifecycleChanged has not yet handled, so cooldowns
			// from an older generation do not apply.
			if (_deliveryGeneration != current)
			{
				_deliveries.Clear();
				_deliveryGeneration = current;
			}
			if (_deliveries.TryGetValue(type, out state!))
			{
				// A send of this type is still in progress; the new event is dropped, not queued.
				if (state.Sending)
				{
					return Suppressed("in_flight");
				}
				// Uses TimeProvider timestamps; 2 s after the last send this suppresses, but at 3
				// s it does not, because the comparison is strictly less than.
				if (state.LastSent is { } last &&
					_time.GetElapsedTime(last, _time.GetTimestamp()) < ObservationCooldown)
				{
					return Suppressed("cooldown");
				}
			}
			else
			{
				state = new DeliveryState();
				_deliveries.Add(type, state);
			}
			// Set before leaving the lock, so concurrent callers with the same type see the send
			// as in flight.
			state.Sending = true;
		}
		return SendReservedAsync(eventName, message, type, state, ct);
	}

	/// <summary>
	/// Completes the reservation made by SendWithCooldown. The state is touched only while the
	/// table still holds this exact object, because a lifecycle clear may have replaced the entry
	/// meanwhile.
	/// </summary>
	private async Task SendReservedAsync(
		string eventName,
		JsonElement message,
		string type,
		DeliveryState state,
		CancellationToken ct)
	{
		try
		{
			await SendObservedAsync(eventName, message, ct).ConfigureAwait(false);
			lock (_deliveryGate)
			{
				if (_deliveries.TryGetValue(type, out var current) &&
					ReferenceEquals(current, state))
				{
					// The cooldown starts when the transport call completes, not when the event
					// was admitted.
					state.LastSent = _time.GetTimestamp();
				}
			}
		}
		finally
		{
			lock (_deliveryGate)
			{
				if (_deliveries.TryGetValue(type, out var current) &&
					ReferenceEquals(current, state))
				{
					state.Sending = false;
					// A failed first send leaves no LastSent, so the entry is removed and the next
					// event of that type is neither suppressed nor blocked. After an earlier
					// success, the old LastSent is kept.
					if (!state.LastSent.HasValue) _deliveries.Remove(type);
				}
			}
		}
	}

	/// <summary>
	/// Suppression is logged at information level and reported to the caller as success.
	/// </summary>
	private Task Suppressed(string reason)
	{
		_logger?.Information("Native proctoring send suppressed reason={Reason}", reason);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Logs admission, completion and failure for one transport call, then rethrows any failure,
	/// cancellation included, to the caller.
	/// </summary>
	private async Task SendObservedAsync(string eventName, JsonElement message, CancellationToken ct)
	{
		var attempt = Interlocked.Increment(ref _attempt);
		var kind = Text(message, "messageType");
		// If data is absent, the default element is not an object, so the Text calls below return
		// null.
		message.TryGetProperty("data", out var data);
		var subtype = DiagnosticSubtype(Text(data, "type") ??
			Text(data, "violationType") ?? Text(data, "detectionType"));
		var source = DiagnosticSource(Text(data, "source"));
		_logger?.Information(
			"Native proctoring send admitted attempt={Attempt} kind={Kind} " +
			"subtype={EventSubtype} source={ObservationSource}",
			attempt, kind, subtype, source);
		try
		{
			await _transport.EmitProctoringAsync(eventName, message, ct).ConfigureAwait(false);
			// serverAck is always logged as false, because completion here only means the
			// transport call returned.
			_logger?.Information(
				"Native proctoring send completed attempt={Attempt} kind={Kind} " +
				"subtype={EventSubtype} source={ObservationSource} serverAck={ServerAck}",
				attempt, kind, subtype, source, false);
		}
		catch (Exception exception)
		{
			_logger?.Warning(
				"Native proctoring send failed attempt={Attempt} kind={Kind} " +
				"subtype={EventSubtype} source={ObservationSource} errorType={ErrorType}",
				attempt, kind, subtype, source, exception.GetType().Name);
			throw;
		}
	}

	/// <summary>
	/// Returns null for non-objects, missing keys and non-string values, JSON null included.
	/// </summary>
	private static string? Text(JsonElement value, string key) =>
		value.ValueKind == JsonValueKind.Object &&
		value.TryGetProperty(key, out var property) &&
		property.ValueKind == JsonValueKind.String
			? property.GetString()
			: null;

	private static bool IsBehavior(string? type) =>
		type is "BEHAVIOR_OBSERVATION" or "BEHAVIOR_CONTEXT_SEQUENCE" ||
		IsCamera(type) || IsVoice(type);
	private static bool IsCamera(string? type) => type is "HEAD_DEVIATION" or "MULTIPLE_FACES" ||
		NativeProctoringCameraEventContract.IsCameraEvent(type);
	private static bool IsVoice(string? type) => type is "VOICE_DETECTED" or "CONVERSATION_DETECTED";

	/// <summary>
	/// Camera types follow VisionEnabled and the listed system types follow their own switches; any
	/// other type is allowed.
	/// </summary>
	private static bool SettingAllows(string? type, ProctoringAnalysisSnapshot settings) =>
		IsCamera(type) ? settings.VisionEnabled :
		type switch
		{
			"OS_APP_FOCUS_LOST" => settings.WindowFocusDetect,
			"USB_CONNECTED" => settings.ExternalStorageMonitor,
			"REMOTE_CONTROL_OBSERVED" or "REMOTE_DESKTOP_DETECTED" or "VIRTUAL_CAMERA_DETECTED" =>
				settings.SystemMonitor,
			_ => true
		};

	/// <summary>
	/// Looks at type, detectionType and violationType in turn and is true as soon as one of them
	/// satisfies the predicate.
	/// </summary>
	private static bool AnyType(JsonElement data, Func<string?, bool> predicate) =>
		predicate(Text(data, "type")) ||
		predicate(Text(data, "detectionType")) ||
		predicate(Text(data, "violationType"));

	/// <summary>
	/// Only the listed subtypes and contract camera events are logged verbatim; any other value is
	/// logged as unknown.
	/// </summary>
	private static string DiagnosticSubtype(string? value) =>
		NativeProctoringCameraEventContract.IsCameraEvent(value) ? value! : value switch
		{
			"BEHAVIOR_OBSERVATION" or "BEHAVIOR_CONTEXT_SEQUENCE" or "KEYBOARD_SHORTCUT_BLOCKED" or
			"HEAD_DEVIATION" or "MULTIPLE_FACES" or "VOICE_DETECTED" or "CLIPBOARD_COPY" or
			"CONVERSATION_DETECTED" or "DUAL_MONITOR_DETECTED" or "HEARTBEAT" or
			"DEVICE_STATUS" or "USB_CONNECTED" or "OS_APP_FOCUS_LOST" or
			"CLIPBOARD_BLOCKED" or "APP_BLOCKED" or "BLOCKED_SITE_ACCESS" or
			"REMOTE_CONTROL_OBSERVED" or "REMOTE_DESKTOP_DETECTED" or
			"VIRTUAL_CAMERA_DETECTED" or "SCREENSHOT_ATTEMPT" or "CLIPBOARD_PASTE" or
			"EXIT_ATTEMPT" or "DEV_TOOLS_OPENED" => value!,
			_ => "unknown"
		};

	/// <summary>
	/// The same allowlist applies to the source field; unlisted or missing sources are logged as
	/// unknown.
	/// </summary>
	private static string DiagnosticSource(string? value) => value switch
	{
		"windows_native.behavior_rules" or "windows_native.behavior_context" or
		"windows_native.camera" or "windows_native.audio" or
		"windows_native.metrics" or "windows_native.process_guard" or
		"windows_native.display_guard" or "windows_native.webview_navigation" or
		"windows_native.usb_guard" or "windows_native.clipboard_guard" or
		"windows_native.remote_control_guard" or "windows_native.virtual_camera_guard" or
		"windows_native.hotkey_guard" or "windows_native.input_guard" => value!,
		_ => "unknown"
	};

	/// <summary>
	/// The reason is carried in the exception message, so a caller awaiting the task sees why it
	/// failed.
	/// </summary>
	private Task Rejected(string reason)
	{
		_logger?.Warning("Native proctoring send rejected reason={Reason}", reason);
		return Task.FromException(new InvalidOperationException(
			"Native proctoring event not admitted: " + reason));
	}

	/// <summary>
	/// Sending marks a reserved send that is still in progress. LastSent holds the TimeProvider
	/// timestamp of the last completed send and stays null until one succeeds.
	/// </summary>
	private sealed class DeliveryState
	{
		public bool Sending { get; set; }
		public long? LastSent { get; set; }
	}
}
