/*
 * Turns tamper.process.blocked events from the pipe client into tray balloons. Start subscribes a
 * nested observer once, and each envelope it receives goes to HandleEnvelope. HandleEnvelope drops
 * other methods, renders the payload with TryRender and posts the tray call through the UI
 * dispatcher. Payloads that fail to render are logged at Debug with only their field kinds.
 * Dispose ends the subscription and marks the instance, so Start can no longer be called.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Host 가 push 하는 tamper.process.blocked 를 트레이 풍선으로 표시.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
public sealed class BlockToastController : IDisposable
{
    /// <summary>Tamper Service → Student UI 브로드캐스트 메서드.</summary>
    public const string EventMethod = "tamper.process.blocked";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null only between Start and Dispose; a second Start while it is set throws.
    /// </summary>
    private IDisposable? _subscription;
    private bool _disposed;

    public BlockToastController(
        IPipeClient pipeClient,
        TrayIconController tray,
        IUiDispatcher dispatcher,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _pipeClient = pipeClient;
        _tray = tray;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException("BlockToastController: 이미 Start 호출됨.");
        }

        _subscription = _pipeClient.SubscribeEvents(new BlockObserver(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (envelope.Method != EventMethod)
        {
            return;
        }

        var rendered = TryRender(envelope.Params);
        if (rendered is null)
        {
            // Logs the JSON kind of each expected field rather than its value, so payload contents
            // stay out of the log.
            _logger.Debug(
                "tamper.process.blocked payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("processName", "processName"),
                    new ProctoringPayloadLogField("mode", "mode"),
                    new ProctoringPayloadLogField("killed", "killed")));
            return;
        }

        var (title, message) = rendered.Value;
        // The tray is touched only inside the posted delegate, not directly from the observer
        // callback.
        _dispatcher.Post(() => _tray.ShowBlockNotification(title, message));
    }

    /// <summary>
    /// 페이로드를 풍선 (title, message) 로 변환. 파싱 실패 시 null (호출부가 silent skip).
    /// </summary>
    internal static (string Title, string Message)? TryRender(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Property names are matched case-sensitively here; a missing, non-string or blank
        // processName rejects the whole payload.
        if (!payload.TryGetProperty("processName", out var procProp)
            || procProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var processName = procProp.GetString();
        if (string.IsNullOrWhiteSpace(processName))
        {
            return null;
        }

        // reason is optional; an absent or non-string value falls through to the generic label.
        var reason = payload.TryGetProperty("reason", out var reasonProp)
            && reasonProp.ValueKind == JsonValueKind.String
            ? reasonProp.GetString()
            : null;

        // Example: processName notepad.exe with reason proctoring.whitelist gives the message
        // "notepad 이(가) 차단되었습니다. (시험 중)"; any other reason, including null, yields 차단 중.
        var modeLabel = reason switch
        {
            "focustime.blacklist" => "수업 중",
            "proctoring.whitelist" => "시험 중",
            _ => "차단 중",
        };

        var title = "포커스팡 — 차단됨";
        var message = $"{PrettyName(processName)} 이(가) 차단되었습니다. ({modeLabel})";
        return (title, message);
    }

    /// <summary>
    /// Case-insensitive, so NOTEPAD.EXE becomes NOTEPAD; other names pass through unchanged.
    /// </summary>
    private static string PrettyName(string raw)
    {
        // notepad.exe → notepad. 풍선 가독성 향상.
        return raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? raw[..^".exe".Length]
            : raw;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing, so a repeat Dispose returns early even if the unsubscribe
        // throws.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            // Unsubscribe failures are logged and not propagated out of Dispose.
            _logger.Debug(ex, "BlockToastController: 구독 해제 실패");
        }

        _subscription = null;
    }

    /// <summary>
    /// Forwards pipe events to the parent; completion is ignored and stream errors are only logged
    /// at Warning.
    /// </summary>
    private sealed class BlockObserver : IObserver<RpcEnvelope>
    {
        private readonly BlockToastController _parent;

        public BlockObserver(BlockToastController parent)
        {
            _parent = parent;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            _parent._logger.Warning(error, "BlockToastController: 구독 오류");
        }

        public void OnNext(RpcEnvelope value)
            => _parent.HandleEnvelope(value);
    }
}
