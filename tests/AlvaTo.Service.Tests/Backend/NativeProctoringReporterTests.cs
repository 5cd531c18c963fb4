using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Tests.Backend;

/// <summary>Each native reporter sends its proctoring:event through the native event channel.</summary>
public sealed class NativeProctoringReporterTests
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    [Fact]
    public async Task SensorReporter_TwoFacesInFrame_EmitsMultipleFacesViolation()
    {
        var rig = new ProctoringRig();
        using var bus = new InProcessSensorBus();
        await using var reporter = new NativeProctoringSensorReporter(bus, rig.Channel, rig.Scopes, rig.Consent, Log);
        await reporter.StartAsync(CancellationToken.None);

        // A presence check reporting two faces.
        bus.Publish(new PresenceCheckEvent(DateTimeOffset.UtcNow, 2));

        // Filters on data.type, so any other event sent first is skipped.
        var (name, payload) = await rig.Transport.NextAsync("MULTIPLE_FACES");
        Assert.Equal("proctoring:event", name);
        Assert.Equal("PROCTOR_VIOLATION", payload.GetProperty("messageType").GetString());
        Assert.Equal("S1", payload.GetProperty("sessionId").GetString());
        Assert.Equal(2, payload.GetProperty("data").GetProperty("details").GetProperty("faceCount").GetInt32());
    }

    [Fact]
    public async Task Heartbeat_AfterSensorInput_EmitsHeartbeatWithInputCounts()
    {
        var rig = new ProctoringRig();
        using var bus = new InProcessSensorBus();
        var metrics = new NativeObservationMetrics(rig.Scopes);
        // Fast timers make the heartbeat tick within about 20 ms, well inside the 5 s wait in
        // NextAsync.
        await using var heartbeat = new NativeProctoringHeartbeat(metrics, bus.Events, rig.Channel, rig.Scopes, Log, new FastTimerTimeProvider());
        await heartbeat.StartAsync(CancellationToken.None);

        bus.Publish(new PresenceCheckEvent(DateTimeOffset.UtcNow, 1));

        var (name, payload) = await rig.Transport.NextAsync("HEARTBEAT");
        Assert.Equal("proctoring:event", name);
        Assert.Equal("PROCTOR_HEARTBEAT", payload.GetProperty("messageType").GetString());
        // Inputs are counted per event type name, so one presence check counts as 1.
        Assert.Equal(1, payload.GetProperty("data").GetProperty("inputs").GetProperty(nameof(PresenceCheckEvent)).GetInt64());
    }

    [Fact]
    public async Task ReadyReporter_CheckinCompleted_EmitsProctorReady()
    {
        // This rig starts the session in "waiting" instead of "active".
        var rig = new ProctoringRig("waiting");
        IEventBus events = new InProcessEventBus(Log);
        var reporter = new NativeProctoringReadyReporter(events, rig.Channel, rig.Sessions, Log,
            completionValidator: _ => true, consentProvider: rig.Consent);
        await reporter.StartAsync(CancellationToken.None);

        await events.PublishAsync("1".WithParams(RpcKind.Event, NativeProctoringReadyReporter.CheckinCompletedMethod, new
        {
            sessionId = "S1", clientId = "c1", photoOk = true, screenShareSupported = true,
            cameraPermission = "Granted", microphonePermission = "prompt",
        }));

        var (name, payload) = await rig.Transport.NextAsync();
        Assert.Equal("proctoring:event", name);
        Assert.Equal("PROCTOR_READY", payload.GetProperty("messageType").GetString());
        var ready = payload.GetProperty("dataEnvelope").GetProperty("payload");
        // "Granted" is lower-cased to "granted", and "prompt" is reported as "pending".
        Assert.Equal(("granted", "pending"), (ready.GetProperty("camera").GetString(), ready.GetProperty("microphone").GetString()));
    }

    [Fact]
    public async Task ViolationReporter_ProcessBlockedInProctoring_EmitsAppBlocked()
    {
        var rig = new ProctoringRig();
        IEventBus events = new InProcessEventBus(Log);
        var reporter = new NativeProctoringViolationReporter(events, rig.Channel, rig.Sessions, Log, rig.Scopes);
        await reporter.StartAsync(CancellationToken.None);

        // The block is tagged with the Proctoring mode. The reported source names the process
        // guard, not the publisher.
        await events.PublishAsync("1".WithParams(RpcKind.Event, "tamper.process.blocked",
            new { processName = "cheat.exe", mode = "Proctoring", killed = true }));

        var (name, payload) = await rig.Transport.NextAsync("APP_BLOCKED");
        Assert.Equal("proctoring:event", name);
        var details = payload.GetProperty("data").GetProperty("details");
        Assert.Equal("windows_native.process_guard", details.GetProperty("source").GetString());
        Assert.True(details.GetProperty("killed").GetBoolean());
    }
}
