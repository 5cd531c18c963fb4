using AlvaTo.Service.Update;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Update;

/// <summary>The rounds of the update trigger, seen through <see cref="IUpdateManager"/>.</summary>
public sealed class UpdateCheckServiceTests
{
    [Fact]
    public async Task Rounds_AfterAFailedCheckAndNothingPending_DownloadAndApplyOnlyThePendingUpdate()
    {
        // Round 1: the check throws; round 2: nothing pending; round 3: an update is pending.
        var updates = new ScriptedUpdateManager(() => throw new HttpRequestException("feed down"), () => false, () => true);
        using var service = new UpdateCheckService(updates, Logger.None, TimeSpan.FromMilliseconds(20));

        await service.StartAsync(default);
        var callsUntilApply = await updates.Applied.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await service.StopAsync(default);

        Assert.Equal(["check", "check", "check", "download", "apply"], callsUntilApply);
    }

    /// <summary>Each check answers with the next scripted result; apply records the calls so far.</summary>
    private sealed class ScriptedUpdateManager(params Func<bool>[] checks) : IUpdateManager
    {
        private readonly Queue<Func<bool>> _checks = new(checks);
        private readonly List<string> _calls = [];

        public TaskCompletionSource<string[]> Applied { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool UpdateAvailable => false;

        public Task<bool> CheckForUpdateAsync(CancellationToken ct)
        {
            _calls.Add("check");
            return Task.FromResult(_checks.Dequeue()());
        }

        public Task<bool> DownloadUpdateAsync(CancellationToken ct)
        {
            _calls.Add("download");
            return Task.FromResult(true);
        }

        public Task ApplyUpdateAndRestartAsync(CancellationToken ct)
        {
            _calls.Add("apply");
            Applied.TrySetResult([.. _calls]);
            return Task.CompletedTask;
        }
    }
}
