using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Guards;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Guards;

public sealed class GuardOrchestratorTests
{
    [Fact]
    public async Task Apply_PutsInputGuardFirst_ReleaseRunsExactReverse()
    {
        var log = new List<string>();
        var orchestrator = new GuardOrchestrator(
            [new RecordingStrictModeGuard("Process", log), new RecordingStrictModeGuard("InputGuard", log), new RecordingStrictModeGuard("Usb", log)],
            new InProcessEventBus(Logger.None), Logger.None);

        await orchestrator.ApplyAsync(true, CancellationToken.None);
        Assert.True(orchestrator.IsStrict);
        await orchestrator.ApplyAsync(false, CancellationToken.None);

        // Strict-on runs InputGuard first and then the list order; release runs the exact reverse.
        Assert.Equal(["InputGuard:on", "Process:on", "Usb:on", "Usb:off", "Process:off", "InputGuard:off"], log);
        Assert.False(orchestrator.IsStrict);
    }

    [Fact]
    public async Task FailingGuard_DoesNotStopOthers_AndIsReportedInEvent()
    {
        var log = new List<string>();
        var bus = new InProcessEventBus(Logger.None);
        RpcEnvelope? published = null;
        using var _ = bus.Subscribe((e, _) => { published = e; return Task.CompletedTask; });
        var orchestrator = new GuardOrchestrator(
            [new RecordingStrictModeGuard("A", log), new RecordingStrictModeGuard("B", log, fails: true), new RecordingStrictModeGuard("C", log)],
            bus, Logger.None);

        int ok = await orchestrator.ApplyAsync(true, CancellationToken.None);

        Assert.Equal(2, ok);
        Assert.Equal(["A:on", "B:on", "C:on"], log);
        Assert.Equal("guard.strictModeChanged", published!.Method);
        // Entries keep the guard order, so B is at index 1.
        var b = published.Params.GetProperty("guards")[1];
        Assert.Equal("B", b.GetProperty("guard").GetString());
        Assert.False(b.GetProperty("ok").GetBoolean());
        // The error field carries the exception type name.
        Assert.Equal(nameof(InvalidOperationException), b.GetProperty("error").GetString());
    }

    [Fact]
    public async Task OverlappingSwitches_RunOneAfterTheOther_AndLeaveEveryGuardInTheLastMode()
    {
        var log = new List<string>();
        var gated = new GatedGuard("A", log);
        var orchestrator = new GuardOrchestrator(
            [gated, new RecordingStrictModeGuard("B", log)], new InProcessEventBus(Logger.None), Logger.None);

        var on = Task.Run(() => orchestrator.ApplyAsync(true, CancellationToken.None));
        Assert.True(gated.Entered.Wait(TimeSpan.FromSeconds(5)));
        var off = Task.Run(() => orchestrator.ApplyAsync(false, CancellationToken.None));
        // Gives the off call up to 200 ms to overtake the blocked on call.
        await Task.WhenAny(off, Task.Delay(200));
        gated.Release.Set();
        await Task.WhenAll(on, off);

        // Off waits for on to finish, then releases in reverse: B before A.
        Assert.Equal(["A:on", "B:on", "B:off", "A:off"], log);
        Assert.False(orchestrator.IsStrict);
    }

    /// <summary>Guard that holds its strict-on call until released.</summary>
    private sealed class GatedGuard(string guardId, List<string> log) : IStrictModeGuard
    {
        public ManualResetEventSlim Entered { get; } = new();
        public ManualResetEventSlim Release { get; } = new();
        public string GuardId => guardId;

        public void ApplyStrictMode(bool strictOn)
        {
            lock (log) log.Add(guardId + (strictOn ? ":on" : ":off"));
            // Only strict-on blocks; off returns at once.
            if (!strictOn) return;
            Entered.Set();
            // Blocks the calling thread, which is why both ApplyAsync calls run under Task.Run.
            Release.Wait();
        }
    }
}
