using System.Text.Json;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.BehaviorAnalysis.Observations;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.BehaviorEngine;

// Outer envelope for emitting a local BehaviorEventMatch as an IPC event.
// method = "behavior.match"

internal static class BehaviorMatchObservationEnvelope
{
    public const string EventMethod = "behavior.match";

    public static RpcEnvelope Create(BehaviorEventMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);

        var observation = new BehaviorEventMatchAdapter(match);
        // The document is disposed when Create returns, so the root element is cloned below to
        // stay valid. Parse throws if the payload is not valid JSON.
        using var payload = JsonDocument.Parse(observation.Payload);
        // Each message gets a fresh id of 32 hex digits without hyphens.
        return RpcEnvelopeExtensions.WithParams(
            Guid.NewGuid().ToString("N"),
            "event",
            EventMethod,
            new BehaviorMatchObservationParameters(
                observation.EventType,
                observation.Timestamp,
                payload.RootElement.Clone()),
            RpcEnvelopeExtensions.CamelCaseOptions);
    }

    // Local serialization shape for the params of the behavior.match event.
    private sealed record BehaviorMatchObservationParameters(
        string EventType,
        DateTimeOffset Timestamp,
        JsonElement Payload);
}
