using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Serves the student app's camera analysis on a pipe server of its own
/// (<see cref="ProctoringAnalysisProtocol.PipeName"/>): <c>analysis.frame.pull</c> answers
/// <see cref="ProctoringAnalysisReply"/> from the vision exchange, and
/// <c>analysis.frame.complete</c> (<see cref="ProctoringAnalysisCompletion"/>) hands the metrics
/// for a ticket back to it. The handlers are registered before the server starts, and the server
/// stops and is disposed with them.
/// </summary>
public sealed class ProctoringAnalysisIpcHandlers : IHostedService, IAsyncDisposable
{
    private readonly ILocalIpcServer _ipc;
    private readonly ProctoringVisionExchange _exchange;
    private readonly ILogger _logger;

    /// <summary>Creates the handlers over the analysis pipe server they own.</summary>
    public ProctoringAnalysisIpcHandlers(ILocalIpcServer ipc, ProctoringVisionExchange exchange, ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        _logger = logger?.ForContext<ProctoringAnalysisIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register(ProctoringAnalysisProtocol.Pull, HandlePullAsync);
        _ipc.Register(ProctoringAnalysisProtocol.Complete, HandleCompleteAsync);
        await _ipc.StartAsync(cancellationToken).ConfigureAwait(false);
        _logger.Information("Analysis pipe {Pipe} serves {Pull} and {Complete}",
            _ipc.PipeName, ProctoringAnalysisProtocol.Pull, ProctoringAnalysisProtocol.Complete);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => _ipc.StopAsync();

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _ipc.DisposeAsync();

    private Task<RpcEnvelope> HandlePullAsync(RpcEnvelope request, CancellationToken ct)
        => Task.FromResult(request.Id.WithParams("response", request.Method, _exchange.Pull()));

    /// <summary>The student app sends this as a notification; the reply says whether the metrics were applied.</summary>
    private Task<RpcEnvelope> HandleCompleteAsync(RpcEnvelope request, CancellationToken ct)
    {
        var completion = request.UnpackParams<ProctoringAnalysisCompletion>(RpcEnvelopeExtensions.CamelCaseOptions);
        var applied = _exchange.Complete(completion?.Ticket, completion?.Metrics);
        return Task.FromResult(request.Id.WithParams("response", request.Method, new { applied }));
    }
}
