/*
 * Registers two read-only IPC methods that answer with fixed or current-state payloads and change
 * no service state. The attention method always reports an unmeasured, focusing result with an
 * empty score map. The status method combines the session's pipeline state and the
 * behavior-reporting consent flag with constant policy values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Read-only compatibility endpoints for independent exam proctoring.
/// </summary>
public sealed class IndependentProctoringIpcHandlers : IHostedService
{
    public const string AttentionMethod = "valvanor.focusTimeRealtimePis.get";
    public const string StatusMethod = "proctoring.pipeline-diagnostics.status";

    private readonly ILocalIpcServer _ipc;
    private readonly ProctoringSessionContext _session;
    private readonly MutableConsentProvider _consent;
    private readonly ILogger _logger;

    public IndependentProctoringIpcHandlers(
        ILocalIpcServer ipc,
        ProctoringSessionContext session,
        MutableConsentProvider consent,
        ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // This payload is constant: no session or sensor data is read, and reasonCode not_measured
        // marks the empty scores as absent rather than zero.
        _ipc.Register(AttentionMethod, (request, _) => Reply(request, new
        {
            focusing = true,
            distracted = false,
            reasonCode = "not_measured",
            attentionScores = new Dictionary<string, double>(StringComparer.Ordinal),
        }));
        _ipc.Register(StatusMethod, (request, _) => Reply(request, new
        {
            checkedAt = DateTimeOffset.UtcNow,
            pipeline = new { state = _session.Current?.State ?? "unavailable" },
            consent = new { behaviorReporting = _consent.Current.BehaviorReporting },
            policy = new
            {
                eventProtocol = "native_proctoring_event_v1",
                burstEnabled = false,
                burstState = "disabled",
                recoveryBurstActive = false,
                diagnosticsSent = false,
                deliverySemantics = "best_effort_no_ack",
            },
        }));
        _logger.Information("Independent native exam status IPC registered; attention is not measured");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is undone on stop, so both methods stay registered with the IPC server.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Wraps any payload as a response carrying the request's id and method, serialized with
    /// camel-case options.
    /// </summary>
    private static Task<RpcEnvelope> Reply(RpcEnvelope request, object payload)
        => Task.FromResult(RpcEnvelopeExtensions.WithParams(
            request.Id,
            "response",
            request.Method,
            payload,
            RpcEnvelopeExtensions.CamelCaseOptions));
}
