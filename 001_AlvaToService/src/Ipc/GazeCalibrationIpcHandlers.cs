/*
 * Exposes a gaze-calibration coordinator over local IPC. It registers four method names at host
 * start and turns each request into a coordinator call. Start, status and cancel ignore request
 * params and reply with the coordinator's status. Target-shown first reads a target index from the
 * params and passes it, with the current UTC time, for acknowledgement. Every successful reply
 * goes through Response, which flattens the status into a camel-case payload, and every rejection
 * goes through Error. Host shutdown cancels the coordinator but leaves the method registrations in
 * place.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>Native gaze calibration RPCs.</summary>
public sealed class GazeCalibrationIpcHandlers : IHostedService
{
    public const string StartMethod = "proctoring.gaze-calibration.start";
    public const string StatusMethod = "proctoring.gaze-calibration.status";
    public const string TargetShownMethod = "proctoring.gaze-calibration.target-shown";
    public const string CancelMethod = "proctoring.gaze-calibration.cancel";

    private readonly ILocalIpcServer _ipc;
    private readonly PupilGazeCalibrationCoordinator _coordinator;
    private readonly ILogger _logger;

    public GazeCalibrationIpcHandlers(
        ILocalIpcServer ipc,
        PupilGazeCalibrationCoordinator coordinator,
        ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _logger = logger?.ForContext<GazeCalibrationIpcHandlers>()
            ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register(StartMethod, HandleStartAsync);
        _ipc.Register(StatusMethod, HandleStatusAsync);
        _ipc.Register(TargetShownMethod, HandleTargetShownAsync);
        _ipc.Register(CancelMethod, HandleCancelAsync);
        _logger.Information("Native gaze calibration IPC registered");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the coordinator is cancelled here; the four handlers stay registered with the IPC
        // server.
        _coordinator.Cancel();
        return Task.CompletedTask;
    }

    private Task<RpcEnvelope> HandleStartAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        // Request params are not read; whatever the client sends, the reply is built from the
        // status that Start returns.
        var status = _coordinator.Start();
        _logger.Information("Native gaze calibration started");
        return Task.FromResult(Response(request, status));
    }

    private Task<RpcEnvelope> HandleStatusAsync(RpcEnvelope request, CancellationToken cancellationToken)
        => Task.FromResult(Response(request, _coordinator.GetStatus()));

    private Task<RpcEnvelope> HandleTargetShownAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        // A malformed or out-of-range index and a coordinator refusal both produce the same
        // target_not_expected error. The acknowledgement is stamped with the service clock, not
        // with any time sent by the client.
        if (!TryReadTargetIndex(request.Params, out var targetIndex)
            || !_coordinator.AcknowledgeTarget(targetIndex, DateTimeOffset.UtcNow))
        {
            return Task.FromResult(Error(request, "target_not_expected"));
        }

        return Task.FromResult(Response(request, _coordinator.GetStatus()));
    }

    private Task<RpcEnvelope> HandleCancelAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        _coordinator.Cancel();
        _logger.Information("Native gaze calibration cancelled");
        // The reply is built from a status read after Cancel, so it shows the post-cancel state.
        return Task.FromResult(Response(request, _coordinator.GetStatus()));
    }

    private static bool TryReadTargetIndex(JsonElement payload, out int targetIndex)
    {
        // On a false return the caller must ignore targetIndex, which may still hold a value, for
        // example 0 left by a failed TryGetInt32.
        targetIndex = -1;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Property names match case-insensitively, so "TargetIndex" is accepted. A matching
        // property whose value is not a 32-bit integer (a string, or 2.5) is skipped and the
        // search goes on; the first one that parses decides the result.
        foreach (var property in payload.EnumerateObject())
        {
            if (!string.Equals(property.Name, "targetIndex", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!property.Value.TryGetInt32(out targetIndex))
            {
                continue;
            }
            // Only 0 through 8 pass. With {"targetIndex": 9} this returns false at once, without
            // looking at any later duplicate property.
            return targetIndex >= 0
                && targetIndex < 9;
        }

        return false;
    }

    /// <summary>
    /// The state enum name is lowercased. validationRootMeanSquareError and validationP95Error carry
    /// the validation errors.
    /// </summary>
    private static RpcEnvelope Response(
        RpcEnvelope request,
        PupilGazeCalibrationStatus status)
        => RpcEnvelopeExtensions.WithParams(
            request.Id,
            "response",
            request.Method,
            new
            {
                state = status.State.ToString().ToLowerInvariant(),
                targetIndex = status.TargetIndex,
                targetCount = status.TargetCount,
                targetX = status.TargetX,
                targetY = status.TargetY,
                acceptedSamples = status.AcceptedSamples,
                requiredSamples = status.RequiredSamples,
                modelKind = status.ModelKind,
                validationRootMeanSquareError = status.ValidationRootMeanSquareError,
                validationP95Error = status.ValidationP95Error,
                rejectedSampleCount = status.RejectedSampleCount,
                failureCode = status.FailureCode,
            },
            RpcEnvelopeExtensions.CamelCaseOptions);

    private static RpcEnvelope Error(RpcEnvelope request, string code)
        => RpcEnvelopeExtensions.WithParams(request.Id, "error", request.Method, new { code, message = code }, RpcEnvelopeExtensions.CamelCaseOptions);
}
