namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// Worker 본체의 start/stop 추상. <c>worker.start</c> 핸들러가 Worker 를 직접 구성하지 않고
/// DI 로 주입받아 호출하도록 분리.
///
/// <para>
/// 본 인터페이스를 정의하는 이유는 두 가지:
/// 1. <c>worker.start</c> 핸들러 테스트가 라이브 Worker 를 띄우지 않고 호출을 검증할 수 있어야 한다.
/// 2. <c>worker.stop</c> 핸들러가 진행 중인 라이프사이클에 접근할 수 있는 진입점이 필요하다.
/// </para>
/// </summary>
public interface IWorkerHost
{
    /// <summary>캡처 + 송출이 유효하게 진행 중인지.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// 새 캡처/송출 라이프사이클 시작. 호출자는 완료까지 await 할 수 있다.
    /// 실패 시 예외를 던지며 핸들러가 try/catch 로 결과를 통지한다.
    /// </summary>
    Task StartAsync(WorkerStartArgs args, CancellationToken ct);

    /// <summary>
    /// 현재 라이프사이클을 정리.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// consumer pin 상태(pinned=true: 카메라 canonical, pinned=false: 화면공유로 환원)에 따라
    /// 송출 트랙 구성을 전환한다.
    /// </summary>
    Task SetTracksAsync(bool pinned, CancellationToken ct);

    /// <summary>
    /// 현재 활성 마이크 캡처의 producer id. 마이크가 송출 중일 때만 non-null.
    /// 기본 구현은 null — 마이크를 노출하지 않는 호스트.
    /// </summary>
    string? MicrophoneProducerId => null;
}
