using System.Text.Json;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Service.Guards;

/// <summary>
/// 집중 모드 전환 시 등록된 모든 <see cref="IStrictModeGuard"/> 에게
/// <c>ApplyStrictMode(bool)</c> 를 브로드캐스트하는 오케스트레이터.
///
/// - 진입(strictOn=true): 정렬된 Guard 순서대로 적용한다.
/// - 이탈(strictOn=false): 정확히 역순으로 해제한다.
///
/// 각 Guard 의 예외는 수집해 Error 필드로 보고하며, 한 Guard 실패가 나머지 Guard 적용을 차단하지 않는다.
/// 전환 직후 <c>guard.strictModeChanged</c> 이벤트로 Guard 별 Ok/Error 를 브로드캐스트한다.
/// </summary>
public sealed class GuardOrchestrator
{
    private readonly object _lock = new();
    private readonly object _applyLock = new();
    private readonly List<IStrictModeGuard> _guards;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private bool _strict;

    public GuardOrchestrator(
        IEnumerable<IStrictModeGuard> guards,
        IEventBus eventBus,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(logger);
        // Order is fixed once here, so every call reuses the same sequence and the guards are
        // enumerated only once.
        _guards = Order(guards);
        _eventBus = eventBus;
        _logger = logger.ForContext<GuardOrchestrator>();
    }

    // GuardId 순서 정규화: DI 등록 순서와 무관하게 첫 번째 "InputGuard" 를 맨 앞에 두고,
    // 나머지는 원래 등록 순서를 유지한다. 해제 경로에서는 역순이므로 입력 해제가 마지막에 일어난다.
    private static List<IStrictModeGuard> Order(IEnumerable<IStrictModeGuard> guards)
    {
        var list = guards.ToList();
        var input = list.FirstOrDefault(g => g.GuardId == "InputGuard");
        if (input is null)
        {
            return list;
        }

        var ordered = new List<IStrictModeGuard>(list.Count) { input };
        foreach (var g in list)
        {
            // Compares by reference, so a second guard that also reports "InputGuard" keeps its
            // registration position.
            if (!ReferenceEquals(g, input))
            {
                ordered.Add(g);
            }
        }
        return ordered;
    }

    public bool IsStrict { get { lock (_lock) return _strict; } }
    public int GuardCount => _guards.Count;

    public sealed record StrictModeChangedPayload(
        bool Strict,
        string AppliedAt,
        IReadOnlyList<GuardApplyStatus> Guards);

    public sealed record GuardApplyStatus(string Guard, bool Ok, string? Error);

    /// <summary>
    /// 현재 요청을 진입/이탈 Guard 순서로 <b>동기</b> 적용하고, Guard 별 Ok/Error 요약을 담아
    /// <c>guard.strictModeChanged</c> 이벤트를 브로드캐스트한 뒤 성공한 Guard 수를 반환한다.
    /// </summary>
    public async Task<int> ApplyAsync(bool strict, CancellationToken ct)
    {
        // The flag is set before any guard runs, so IsStrict reports the requested mode even when
        // some guards fail.
        var results = new List<(string Guard, bool Ok, string? Error)>(_guards.Count);
        lock (_applyLock)
        {
            lock (_lock) _strict = strict;

            // Enumerable.Reverse yields a reversed sequence without touching _guards; List.Reverse
            // would reorder the stored list in place.
            IEnumerable<IStrictModeGuard> sequence = strict ? _guards : Enumerable.Reverse(_guards);
            foreach (var g in sequence)
            {
                try
                {
                    g.ApplyStrictMode(strict);
                    results.Add((g.GuardId, true, null));
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "GuardOrchestrator {Guard} ApplyStrictMode 실패", g.GuardId);
                    // Only the exception type name is reported to clients; the full exception goes to
                    // the log above.
                    results.Add((g.GuardId, false, ex.GetType().Name));
                }
            }
        }

        // guard.strictModeChanged 이벤트 브로드캐스트
        var payload = new StrictModeChangedPayload(
            Strict: strict,
            AppliedAt: DateTimeOffset.UtcNow.ToString("O"),
            Guards: results.Select(r => new GuardApplyStatus(r.Guard, r.Ok, r.Error)).ToArray());
        var ev = RpcEnvelopeExtensions.WithParams(
            Guid.NewGuid().ToString("N"), "event", "guard.strictModeChanged", payload,
            RpcEnvelopeExtensions.CamelCaseOptions);
        // Publishing happens after every guard has run; cancellation here cannot undo guards
        // already applied.
        await _eventBus.PublishAsync(ev, ct).ConfigureAwait(false);

        var okCount = results.Count(r => r.Ok);
        _logger.Information("GuardOrchestrator strict={Strict} — {Ok}/{Total} 적용 완료",
            strict, okCount, results.Count);
        // Counts successes only, e.g. 4 guards with one failure returns 3.
        return okCount;
    }
}
