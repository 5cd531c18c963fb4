using AlvaTo.Common.Ipc;
using Serilog.Core;

namespace AlvaTo.Watchdog.Tests;

public sealed class WatchdogLoopTests
{
    private static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(300);

    /// <summary>Records what the loop asked of the service controller.</summary>
    private sealed class FakeServiceController(bool running) : IServiceController
    {
        public int Starts { get; private set; }
        public int Restarts { get; private set; }
        public Task StartAsync(CancellationToken ct) { Starts++; return Task.CompletedTask; }
        public Task RestartAsync(CancellationToken ct) { Restarts++; return Task.CompletedTask; }
        public Task<bool> IsRunningAsync(CancellationToken ct) => Task.FromResult(running);
    }

    /// <summary>A pipe client whose connect, or else whose health.ping, fails with the given exception.</summary>
    private sealed class FailingPipeClient(Exception failure, bool failOnConnect) : IPipeClient
    {
        public bool IsConnected { get; private set; }
        public string HandshakeNonce => "nonce";

        public Task ConnectAsync(TimeSpan connectTimeout, CancellationToken ct)
        {
            if (failOnConnect) throw failure;
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task<TResponse> SendCommandAsync<TResponse>(string method, object? parameters, TimeSpan timeout, CancellationToken ct)
            => Task.FromException<TResponse>(failure);

        public Task SendNotifyAsync(string method, object? parameters, CancellationToken ct) => throw new NotSupportedException();
        public IDisposable SubscribeEvents(IObserver<RpcEnvelope> observer) => throw new NotSupportedException();
        /// <summary>
        /// Disposing marks the client disconnected, matching a closed connection.
        /// </summary>
        public ValueTask DisposeAsync() { IsConnected = false; return ValueTask.CompletedTask; }
    }

    private sealed class FakeFactory(Func<IPipeClient> create) : IPipeClientFactory
    {
        public int Created { get; private set; }
        public IPipeClient Create() { Created++; return create(); }
    }

    private static WatchdogLoop NewLoop(Func<IPipeClient> client, IServiceController controller, TimeSpan grace)
        => new(new FakeFactory(client), controller,
            new WatchdogLoopOptions { ServiceDownGracePeriod = grace }, Logger.None);

    /// <summary>
    /// A running service is always restarted. A stopped one is started, with a distinct action when
    /// the connect worked but the health check failed.
    /// </summary>
    [Theory]
    [InlineData(true, true, WatchdogAction.RestartedService)]
    [InlineData(true, false, WatchdogAction.StartedService)]
    [InlineData(false, true, WatchdogAction.RestartedService)]
    [InlineData(false, false, WatchdogAction.HealthFailedStartedService)]
    public async Task Recovers_the_service_only_after_the_grace_period(
        bool failOnConnect, bool serviceRunning, WatchdogAction expected)
    {
        var controller = new FakeServiceController(serviceRunning);
        await using var loop = NewLoop(
            () => new FailingPipeClient(new TimeoutException("no answer"), failOnConnect), controller, Grace);

        // The first failure only starts the grace clock, and nothing is started or restarted yet.
        Assert.Equal(WatchdogAction.WaitingForService, await loop.RunOnceAsync(CancellationToken.None));
        Assert.Equal((0, 0), (controller.Starts, controller.Restarts));

        await Task.Delay(Grace + TimeSpan.FromMilliseconds(100));
        Assert.Equal(expected, await loop.RunOnceAsync(CancellationToken.None));
        Assert.Equal(serviceRunning ? (0, 1) : (1, 0), (controller.Starts, controller.Restarts));

        // The request restarts the clock: the next failure waits a full grace period again.
        Assert.Equal(WatchdogAction.WaitingForService, await loop.RunOnceAsync(CancellationToken.None));
        // The third call must not recover again, so the total stays at one.
        Assert.Equal(1, controller.Starts + controller.Restarts);
    }

    [Theory]
    [InlineData("protocol")]
    [InlineData("access denied")]
    public async Task Refuses_recovery_on_a_protocol_or_access_failure(string kind)
    {
        // The access failure is an IOException whose HResult is 5 and whose message reads "Access
        // is denied.".
        Exception failure = kind switch
        {
            "protocol" => new InvalidDataException("mismatched replay"),
            _ => new IOException("Access is denied.", 5),
        };
        var controller = new FakeServiceController(running: true);
        // With zero grace, recovery would happen on the first call if it were allowed at all. Both
        // calls must still refuse.
        await using var loop = NewLoop(() => new FailingPipeClient(failure, failOnConnect: true), controller, TimeSpan.Zero);

        Assert.Equal(WatchdogAction.ServiceStartFailed, await loop.RunOnceAsync(CancellationToken.None));
        Assert.Equal(WatchdogAction.ServiceStartFailed, await loop.RunOnceAsync(CancellationToken.None));
        Assert.Equal((0, 0), (controller.Starts, controller.Restarts));
    }

    [Fact]
    public async Task A_broken_pipe_that_is_not_access_denied_still_recovers()
    {
        var controller = new FakeServiceController(running: false);
        await using var loop = NewLoop(
            () => new FailingPipeClient(new IOException("Pipe is broken.", 109), failOnConnect: true), controller, TimeSpan.Zero);

        Assert.Equal(WatchdogAction.StartedService, await loop.RunOnceAsync(CancellationToken.None));
        Assert.Equal(1, controller.Starts);
    }
}
