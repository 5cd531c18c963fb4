using System.Text.Json;
using System.Text.Json.Serialization;
using AlvaTo.Common.Ipc;
using AlvaTo.ScreenShare.Worker.Ipc;
using Serilog;

namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// Service → Worker command 라우터. <c>worker.start</c> 는 <see cref="IWorkerHost.StartAsync"/>,
/// <c>worker.stop</c> 는 <see cref="IWorkerHost.StopAsync"/> 후 <see cref="StopCompleted"/> 완료,
/// <c>worker.setTracks</c> 는 <see cref="IWorkerHost.SetTracksAsync"/> 로 보낸다.
/// 모든 command 에 같은 id 로 response(성공) 또는 error({code, message}) 를 회신한다.
/// </summary>
public sealed class WorkerCommandDispatcher
{
    /// <summary>캡처/송출 시작 — params 는 <see cref="WorkerStartArgs"/>.</summary>
    public const string StartMethod = "worker.start";

    /// <summary>캡처/송출 정지 — 정지 후 Worker 프로세스도 끝난다.</summary>
    public const string StopMethod = "worker.stop";

    /// <summary>consumer pin 상태에 따른 송출 트랙 전환 — params 는 <c>{ pinned }</c>.</summary>
    public const string SetTracksMethod = "worker.setTracks";

    /// <summary>봉투 params 용 — camelCase, enum 은 이름(대소문자 무시) 또는 숫자.</summary>
    private static readonly JsonSerializerOptions s_options = new(RpcEnvelopeExtensions.CamelCaseOptions)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IWorkerHost _host;
    private readonly WorkerPipeClient _client;
    private readonly ILogger _log;
    private readonly TaskCompletionSource _stopCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="host">캡처/송출 본체.</param>
    /// <param name="client">회신을 보낼 파이프.</param>
    /// <param name="logger">로그 기록기.</param>
    public WorkerCommandDispatcher(IWorkerHost host, WorkerPipeClient client, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        _host = host;
        _client = client;
        _log = logger.ForContext<WorkerCommandDispatcher>();
    }

    /// <summary><c>worker.stop</c> 처리(성공이든 실패든)가 끝나면 완료된다.</summary>
    public Task StopCompleted => _stopCompleted.Task;

    /// <summary>
    /// 파이프에서 온 command 하나를 처리하고 회신한다. 예외는 밖으로 내보내지 않는다.
    /// <c>worker.stop</c> 은 회신을 보낸 뒤 (정지가 실패했어도) <see cref="StopCompleted"/> 를 완료한다.
    /// </summary>
    public async Task OnCommandReceived(RpcEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        _log.Information("worker command 수신 method={Method} id={Id}", envelope.Method, envelope.Id);
        object? result = null;
        ErrorBody? error = null;
        try
        {
            switch (envelope.Method)
            {
                case StartMethod:
                    var args = envelope.UnpackParams<WorkerStartArgs>(s_options)
                        ?? throw new ArgumentException("worker.start params 없음");
                    await _host.StartAsync(args, CancellationToken.None).ConfigureAwait(false);
                    result = new { success = true, microphoneProducerId = _host.MicrophoneProducerId };
                    break;
                case StopMethod:
                    await _host.StopAsync(CancellationToken.None).ConfigureAwait(false);
                    result = new { success = true };
                    break;
                case SetTracksMethod:
                    var tracks = envelope.UnpackParams<SetTracksParams>(s_options)
                        ?? throw new ArgumentException("worker.setTracks params 없음");
                    await _host.SetTracksAsync(tracks.Pinned, CancellationToken.None).ConfigureAwait(false);
                    result = new { success = true };
                    break;
                default:
                    error = new ErrorBody("method_not_found", $"unknown method {envelope.Method}");
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "worker command 실패 method={Method} id={Id}", envelope.Method, envelope.Id);
            error = new ErrorBody(envelope.Method == StartMethod ? "start_failed" : "command_failed", ex.Message);
        }

        var reply = error is null
            ? envelope.Id.WithParams(RpcKind.Response, envelope.Method, result)
            : envelope.Id.WithParams(RpcKind.Error, envelope.Method, error);
        try
        {
            await _client.SendEnvelopeAsync(reply, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "worker command 회신 실패 method={Method} id={Id}", envelope.Method, envelope.Id);
        }

        if (envelope.Method == StopMethod)
        {
            _stopCompleted.TrySetResult();
        }
    }

    /// <summary>error 회신 본문 — Service 쪽 error 봉투와 같은 {code, message}.</summary>
    private sealed record ErrorBody(string Code, string Message);

    /// <summary><c>worker.setTracks</c> params.</summary>
    private sealed record SetTracksParams(bool Pinned);
}
