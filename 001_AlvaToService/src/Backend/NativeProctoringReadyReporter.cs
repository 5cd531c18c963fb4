/*
 * Listens on the event bus for check-in completion notices and turns each one into a ready report,
 * built by ProctoringReadyReportPolicy.Build and sent through the proctoring channel. ReportAsync
 * checks the notice against a session snapshot and builds the message. It then calls
 * IsStillConfirmedCurrentSession to confirm that the session, its generation and the consent
 * generation are unchanged and that the validator accepts the payload. Failures are logged rather
 * than thrown; only cancellation propagates.
 */
using System.Text.Json;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Backend;

/// <summary>
/// 감독 기능 적용 검사 완료 결과를 받아 기존 <c>proctoring:event</c> 준비 프로토콜로 변환한다.
/// Backend 없이 Service가 직접 ACK/시동을 완료하지 않는다.
/// </summary>
public sealed class NativeProctoringReadyReporter : IHostedService
{
	public const string CheckinCompletedMethod = "proctoring.checkin.completed";
	public const string ProctoringEventName = "proctoring:event";
	private readonly IEventBus _eventBus;
	private readonly IProctoringEventChannel _channel;
	private readonly ProctoringSessionContext _sessionContext;
	private readonly TimeProvider _time;
	private readonly Serilog.ILogger _logger;
	/// <summary>
	/// Optional final check on the raw payload; when it is absent, nothing is ever sent.
	/// </summary>
	private readonly Func<JsonElement, bool>? _completionValidator;
	/// <summary>
	/// Also needed for sending: without it the consent generation is null and the confirmation step
	/// fails.
	/// </summary>
	private readonly MutableConsentProvider? _consentProvider;
	private IDisposable? _subscription;

	public NativeProctoringReadyReporter(
		IEventBus eventBus, IProctoringEventChannel channel,
		ProctoringSessionContext sessionContext, Serilog.ILogger logger,
		TimeProvider? timeProvider = null,
		Func<JsonElement, bool>? completionValidator = null,
		MutableConsentProvider? consentProvider = null)
	{
		ArgumentNullException.ThrowIfNull(eventBus);
		ArgumentNullException.ThrowIfNull(channel);
		ArgumentNullException.ThrowIfNull(sessionContext);
		ArgumentNullException.ThrowIfNull(logger);
		_eventBus = eventBus;
		_channel = channel;
		_sessionContext = sessionContext;
		_time = timeProvider ?? TimeProvider.System;
		_logger = logger.ForContext<NativeProctoringReadyReporter>();
		_completionValidator = completionValidator;
		_consentProvider = consentProvider;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_subscription = _eventBus.Subscribe(OnEvent);
		_logger.Information(
			"NativeProctoringReadyReporter 시작 — {Method} 구독", CheckinCompletedMethod);
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_subscription?.Dispose();
		_subscription = null;
		return Task.CompletedTask;
	}

	/// <summary>
	/// Every bus event arrives here; only the check-in completion method is acted on.
	/// </summary>
	private Task OnEvent(RpcEnvelope envelope, CancellationToken ct)
	{
		return envelope.Method != CheckinCompletedMethod
			? Task.CompletedTask
			: ReportAsync(envelope.Params, ct);
	}

	internal async Task ReportAsync(JsonElement payload, CancellationToken ct)
	{
		// Session and generation are taken together, so a later snapshot can tell whether the
		// session changed in between.
		var (session, generation) = _sessionContext.GetSnapshot();
		// Read before building, so a consent change during the build cancels the report.
		var consentGeneration = _consentProvider?.GetSnapshot().Generation;
		var originalSessionId = TryGetString(payload, "sessionId");
		var originalClientId = TryGetString(payload, "clientId");
		// photoOk and screenShareSupported must be literal JSON true; missing, false or
		// non-boolean values skip the report, as do ids that differ from the current session.
		if (!CanReport(session) ||
			!string.Equals(originalSessionId, session!.SessionId, StringComparison.Ordinal) ||
			!string.Equals(originalClientId, session.ClientId, StringComparison.Ordinal) ||
			TryGetBool(payload, "photoOk") != true ||
			TryGetBool(payload, "screenShareSupported") != true)
		{
			_logger.Information(
				"체크인 호환 보고 생략 — 현재 세션 또는 준비 확인과 일치하지 않음 (state={State})",
				session?.State ?? "(없음)");
			return;
		}

		try
		{
			// Build runs inside the try, so its failures are logged as warnings just like send
			// failures.
			var message = ProctoringReadyReportPolicy.Build(
				originalSessionId, originalClientId,
				TryGetString(payload, "cameraPermission"),
				TryGetString(payload, "microphonePermission"),
				true, _time.GetUtcNow().ToUnixTimeMilliseconds());
			// Checked again after building and right before sending, so a session or consent
			// change since the first snapshot drops the report without a log entry.
			if (!IsStillConfirmedCurrentSession(generation, consentGeneration,
				originalSessionId, originalClientId, payload))
			{
				return;
			}
			await _channel.EmitProctoringAsync(ProctoringEventName, message, ct).ConfigureAwait(false);
			// Completion only means the channel call returned; a rejection by the channel arrives
			// as an exception and is logged below.
			_logger.Information(
				"PROCTOR_READY 호환 전송 호출 완료 (서버 ACK 없음) session={Session} client={Client}",
				session.SessionId, session.ClientId);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (Exception exception)
		{
			_logger.Warning(exception, "PROCTOR_READY 전송 실패");
		}
	}

	/// <summary>
	/// Requires a snapshot with non-blank ids in the waiting, active or paused state, with the
	/// state compared case-insensitively.
	/// </summary>
	internal static bool CanReport(ProctoringSessionSnapshot? session) =>
		session is not null &&
		!string.IsNullOrWhiteSpace(session.SessionId) &&
		!string.IsNullOrWhiteSpace(session.ClientId) &&
		(string.Equals(session.State, "waiting", StringComparison.OrdinalIgnoreCase) ||
		 string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase) ||
		 string.Equals(session.State, "paused", StringComparison.OrdinalIgnoreCase));

	private static string? TryGetString(JsonElement payload, string name) =>
		payload.ValueKind != JsonValueKind.Object ||
		!payload.TryGetProperty(name, out var value) ||
		value.ValueKind != JsonValueKind.String
			? null
			: value.GetString();

	/// <summary>
	/// Returns null when the field is missing or not a boolean, which is why callers compare with
	/// != true.
	/// </summary>
	private static bool? TryGetBool(JsonElement payload, string name) =>
		payload.ValueKind == JsonValueKind.Object &&
		payload.TryGetProperty(name, out var value)
			? value.ValueKind switch
			{
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				_ => null
			}
			: null;

	private bool IsStillConfirmedCurrentSession(
		long? generation, long? consentGeneration,
		string? sessionId, string? clientId, JsonElement payload)
	{
		// A null consentGeneration, including the case with no consent provider, fails here, so
		// the provider is non-null when it is dereferenced below.
		if (consentGeneration is null ||
			_completionValidator?.Invoke(payload) != true) return false;
		var (current, currentGeneration) = _sessionContext.GetSnapshot();
		// The session generation must equal the first snapshot's, and ids are compared ordinally
		// by ==.
		return currentGeneration == generation && CanReport(current) &&
			current!.SessionId == sessionId && current.ClientId == clientId &&
			_consentProvider!.GetSnapshot().Generation == consentGeneration.Value;
	}
}
