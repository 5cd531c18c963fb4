using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Media;
using Microsoft.Extensions.Hosting;
using System.Text.Json;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Worker → Service 진단 이벤트(worker.stats) 브리지.
///
/// Worker 가 Named Pipe 로 보낸 품질 진단 이벤트(kind="event", method="worker.stats")를
/// 로컬 IPC(ILocalIpcServer) 이벤트(method="screenshare.stats")로 재브로드캐스트한다.
///
/// 벤더 원문 전달: payload 를 파싱·필터링·변환하지 않고 그대로 로컬 IPC 이벤트로 전달한다
/// (WorkerSignalingProxy.cs 와 동일 원칙). 단, ICE 경로 판정 결과는 품질 제어기에 반영한다.
/// </summary>
public sealed class WorkerStatsRelay
{
    private readonly WorkerPipeServer _pipe;
    private readonly ILocalIpcServer _ipc;
    private readonly StreamQualityController? _streamQualityController;
    private readonly Serilog.ILogger _logger;

    // 계약 상수 — Pipe 수신 필터.
    public const string WorkerStatsMethod = "worker.stats";
    // 로컬 IPC 이벤트 재브로드캐스트 method — UI/Electron 소비 계약.
    public const string ScreenShareStatsMethod = "screenshare.stats";

    public WorkerStatsRelay(
        WorkerPipeServer pipe,
        ILocalIpcServer ipc,
        Serilog.ILogger logger,
        StreamQualityController? streamQualityController = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(ipc);
        ArgumentNullException.ThrowIfNull(logger);
        _pipe = pipe;
        _ipc = ipc;
        _streamQualityController = streamQualityController;
        _logger = logger.ForContext<WorkerStatsRelay>();
        // Shares the pipe event with WorkerSignalingProxy. This relay acts only on worker.stats
        // events.
        _pipe.MessageReceived += OnMessageAsync;
    }

    private async Task OnMessageAsync(RpcEnvelope env)
    {
        if (env.Kind != "event")
        {
            return;
        }
        if (!string.Equals(env.Method, WorkerStatsMethod, StringComparison.Ordinal))
        {
            return;
        }

        // 수신 payload 를 그대로(원문 JsonElement) 브로드캐스트 — 새 필드 해석/변환 없음(원칙).
        ApplyRouteAdaptiveQuality(env.Params);
        // Each forwarded event gets a fresh id, since it is not a reply. Params are forwarded
        // unchanged.
        var forwardEnvelope = RpcEnvelopeExtensions.WithParams(
            Guid.NewGuid().ToString("N"),
            "event",
            ScreenShareStatsMethod,
            env.Params,
            RpcEnvelopeExtensions.CamelCaseOptions);

        try
        {
            // A broadcast failure is logged only, so one bad client does not fault the pipe
            // handler.
            await _ipc.BroadcastEventAsync(forwardEnvelope, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "WorkerStatsRelay: screenshare.stats 브로드캐스트 실패");
        }
    }

    /// <summary>
    /// Route adaptation is skipped when no controller was registered.
    /// </summary>
    private void ApplyRouteAdaptiveQuality(JsonElement payload)
    {
        if (_streamQualityController is null)
        {
            return;
        }

        bool? usesHostCandidate = StreamQualityIceRoutePolicy.ResolveUsesHostCandidate(payload);
        // Null means the payload gave no route verdict; the controller state is left as it was.
        if (!usesHostCandidate.HasValue)
        {
            return;
        }

        // The priority boost is suppressed unless a host candidate is used. The reason string
        // records which route decided it.
        _streamQualityController.SetPriorityBoostSuppressed(
            !usesHostCandidate.Value,
            usesHostCandidate.Value
                ? "media.iceRoute:host"
                : "media.iceRoute:constrained");
    }
}

/// <summary>
/// <see cref="WorkerStatsRelay"/> 를 Host 수명에 묶는 가벼운 hosted service — WorkerSignalingProxyHost 와 동일 패턴.
/// </summary>
public sealed class WorkerStatsRelayHost : IHostedService
{
    private readonly WorkerStatsRelay _relay;

    public WorkerStatsRelayHost(WorkerStatsRelay relay)
    {
        ArgumentNullException.ThrowIfNull(relay);
        _relay = relay;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ = _relay; // 생성자가 구독한 MessageReceived 핸들러의 수명을 유지하는 데 충분하다.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
