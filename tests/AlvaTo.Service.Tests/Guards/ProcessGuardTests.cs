using System.Diagnostics;
using AlvaTo.Common.Events;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Guards;

/// <summary>
/// Runs real child processes, so these tests need the ChildProcessFact conditions.
/// </summary>
public sealed class ProcessGuardTests : IDisposable
{
    // Copies of /bin/sleep under names unique to this run, so the guard never touches anyone else's process.
    private readonly string _dir = Directory.CreateTempSubdirectory("alvato-guards-").FullName;
    /// <summary>
    /// Eight hex characters keep child names unique per run.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];
    private readonly List<Process> _children = new();

    [ChildProcessFact]
    public async Task PollingPath_KillsBlockedStart_SparesAllowed()
    {
        // The deny entry carries ".exe" and the process name does not, so matching must ignore the
        // extension.
        string blocked = "gb" + _tag, allowed = "ga" + _tag;
        var bus = new InProcessEventBus(Logger.None);
        var methods = new List<string>();
        using var _ = bus.Subscribe((e, _) => { lock (methods) methods.Add(e.Method); return Task.CompletedTask; });
        var policy = new ProcessGuardPolicy { DenyList = [blocked + ".exe"], AllowList = [allowed] };
        // A 50 ms poll keeps the kill well inside the 10 s wait.
        var source = new PollingProcessEventSource(Logger.None, TimeSpan.FromMilliseconds(50));
        var guard = new ProcessGuard(source, new ProcessTerminator(Logger.None), bus, Logger.None, policy);
        try
        {
            await guard.StartAsync(CancellationToken.None);
            // The allowed one starts first, so any poll that sees the blocked one has judged it already.
            var allowedChild = StartChild(allowed);
            var blockedChild = StartChild(blocked);

            Assert.True(blockedChild.WaitForExit(10_000), "blocked child was not killed");
            await guard.StopAsync(CancellationToken.None);

            // Only the blocked child counts as killed. The allowed one must still be running after
            // the guard stops.
            Assert.False(allowedChild.HasExited);
            Assert.Equal(1, guard.KilledCount);
            // The event is published asynchronously, so it is awaited rather than checked at once.
            await WaitUntil(() => { lock (methods) return methods.Contains(ProcessGuard.EventMethod); });
        }
        finally
        {
            await guard.DisposeAsync();
            KillChildren();
        }
    }

    [ChildProcessFact]
    public async Task FocusTimeMode_SweepsAlreadyRunningBlockedProcess()
    {
        string blocked = "gs" + _tag, other = "go" + _tag;
        var blockedChild = StartChild(blocked);
        var otherChild = StartChild(other);
        var bus = new InProcessEventBus(Logger.None);
        var tamper = new List<string>();
        using var _ = bus.Subscribe((e, _) =>
        {
            if (e.Method == ProcessGuard.TamperProcessBlockedMethod)
                lock (tamper) tamper.Add(e.Params.GetProperty("reason").GetString()!);
            return Task.CompletedTask;
        });
        using var engine = new PolicyEngine([], Logger.None);
        // The engine's list has no extension, unlike the deny list above.
        engine.ReplaceBlockedProcesses([blocked]);
        // A 30 s poll cannot fire during the test, so any kill must come from the snapshot sweep.
        var guard = new ProcessGuard(
            new PollingProcessEventSource(Logger.None, TimeSpan.FromSeconds(30)),
            new ProcessTerminator(Logger.None), bus, Logger.None,
            runningProcessSnapshotSource: new RunningProcessSnapshotSource());
        try
        {
            await guard.StartAsync(CancellationToken.None);
            // Both children predate the poll baseline: only the snapshot sweep on the mode change can see them.
            guard.ApplyMode(PolicyMode.FocusTime, engine);

            Assert.True(blockedChild.WaitForExit(10_000), "blocked child was not killed");
            Assert.False(otherChild.HasExited);
            // The sweep reports its kill with the reason "focustime.blacklist".
            await WaitUntil(() => { lock (tamper) return tamper.Contains("focustime.blacklist"); });
        }
        finally
        {
            await guard.DisposeAsync();
            KillChildren();
        }
    }

    [Fact]
    public async Task ForceKill_OfMissingPid_ReportsNotKilled()
    {
        var guard = new ProcessGuard(new FakeProcessEventSource(), new ProcessTerminator(Logger.None),
            new InProcessEventBus(Logger.None), Logger.None);

        // int.MaxValue is taken as a PID with no process. The kill reports false and the count
        // stays 0.
        Assert.False(await guard.ForceKillAsync(int.MaxValue, "server", CancellationToken.None));
        Assert.Equal(0, guard.KilledCount);
    }

    [Theory]
    [InlineData("explorer.exe", PolicyMode.FocusTime)]
    [InlineData("C:/Windows/System32/svchost.exe", PolicyMode.Proctoring)]
    public void SystemCriticalNames_AreNeverKilled(string name, PolicyMode mode)
    {
        // Critical names win over the deny list even when listed with or without ".exe" or given
        // as a full path.
        var listed = new[] { "explorer", "svchost.exe", "alvato.watchdog.exe" };
        Assert.Equal(KillOutcome.Ignore, ProcessKillDecision.Decide(name, mode, listed, ["notepad"]));
    }

    /// <summary>
    /// FocusTime kills deny-list matches regardless of case, path, quotes or arguments. Proctoring
    /// kills whatever the allow list lacks. Idle kills nothing.
    /// </summary>
    [Theory]
    [InlineData(PolicyMode.FocusTime, "Notepad.EXE", KillOutcome.Terminate)]
    [InlineData(PolicyMode.FocusTime, "calc.exe", KillOutcome.Ignore)]
    [InlineData(PolicyMode.FocusTime, "\"/opt/Notepad/notepad.exe\" /home/student/notes.txt", KillOutcome.Terminate)]
    [InlineData(PolicyMode.Proctoring, "calc.exe", KillOutcome.Terminate)]
    [InlineData(PolicyMode.Proctoring, "D:/Apps/exam.exe", KillOutcome.Ignore)]
    [InlineData(PolicyMode.Idle, "notepad", KillOutcome.Ignore)]
    public void Decide_FollowsModeLists(PolicyMode mode, string name, KillOutcome expected) =>
        Assert.Equal(expected, ProcessKillDecision.Decide(name, mode, ["notepad"], ["exam"]));

    /// <summary>
    /// An empty allow list spares everything instead of killing every process.
    /// </summary>
    [Fact]
    public void DecideProctoring_WithEmptyAllowList_FailsOpen() =>
        Assert.Equal(KillOutcome.Ignore, ProcessKillDecision.DecideProctoring("calc.exe", []));

    [Fact]
    public void LegacyPolicy_AllowWinsOverDeny_StrictKillsTheRest()
    {
        // "zoom.exe" on the allow list beats "zoom" on the deny list. StrictMode kills unlisted
        // names.
        var policy = new ProcessGuardPolicy { AllowList = ["zoom.exe"], DenyList = ["zoom", "game"], StrictMode = true };

        Assert.False(policy.ShouldKill("C:/Zoom/Zoom.exe"));
        Assert.True(policy.ShouldKill("game.exe"));
        Assert.True(policy.ShouldKill("other"));
    }

    /// <summary>
    /// Each copy sleeps 30 s and is tracked, so cleanup can kill it.
    /// </summary>
    private Process StartChild(string name)
    {
        string path = Path.Combine(_dir, name);
        File.Copy("/bin/sleep", path);
        var child = Process.Start(new ProcessStartInfo(path, "30") { UseShellExecute = false })!;
        _children.Add(child);
        return child;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // At most 200 checks 25 ms apart, about 5 s, then a final assert reports the failure.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    private void KillChildren()
    {
        foreach (var child in _children)
        {
            // HasExited and Kill throw InvalidOperationException once the process is gone.
            try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { }
            child.Dispose();
        }
        _children.Clear();
    }

    /// <summary>
    /// The copies are killed before their directory is deleted.
    /// </summary>
    public void Dispose()
    {
        KillChildren();
        Directory.Delete(_dir, recursive: true);
    }
}
