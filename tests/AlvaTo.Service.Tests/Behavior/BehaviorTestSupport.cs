using AlvaTo.Common.Bridge;
using AlvaTo.Service.Backend;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Serilog.Core;
using Serilog.Events;

namespace AlvaTo.Service.Tests.Behavior;

/// <summary>A clock that moves only when the test sets it.</summary>
internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Keeps every Serilog event written to it.</summary>
internal sealed class ListSink : ILogEventSink
{
    public List<LogEvent> Events { get; } = [];

    public void Emit(LogEvent logEvent)
    {
        lock (Events) Events.Add(logEvent);
    }
}

/// <summary>Microphone source that records whether it was started and can hand out chunks.</summary>
internal sealed class FakeAudioFrameProducer : IAudioFrameProducer
{
    public event EventHandler<AudioChunk>? ChunkAvailable;

    public bool IsStarted { get; private set; }

    public int StartCount { get; private set; }

    public Task StartAsync(CancellationToken ct)
    {
        StartCount++;
        IsStarted = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        IsStarted = false;
        return Task.CompletedTask;
    }

    public void Raise(AudioChunk chunk) => ChunkAvailable?.Invoke(this, chunk);

    public void Dispose()
    {
    }
}

/// <summary>Session, consent and settings with an active session, as the service wires them.</summary>
internal static class BehaviorScopes
{
    public static NativeObservationScopes Active(TimeProvider time, Consent consent)
    {
        var sessions = new ProctoringSessionContext();
        var scopes = new NativeObservationScopes(sessions, new MutableConsentProvider(consent), new ProctoringAnalysisSettings(sessions), time);
        sessions.Update("session-1", "client-1", null, null, null, "active", null, time.GetUtcNow());
        return scopes;
    }
}
