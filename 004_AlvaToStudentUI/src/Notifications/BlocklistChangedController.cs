/*
 * Listens on the IPC pipe's event stream and turns blocklist-change events into a toast on the UI
 * thread. Start subscribes a nested observer whose OnNext feeds HandleEnvelope. That method
 * ignores other event methods, reads the added and removed domain lists from the parameters, and
 * drops events where both lists are empty. Each remaining event is logged by count and posted to
 * the dispatcher, where a fresh overlay is built and shown for that event. Dispose ends the
 * subscription once.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Notifications;

/// <summary>
/// <c>policy.blocklist.changed</c> 이벤트를 구독해 도메인이 추가되거나 제거되었으면
/// <see cref="BlocklistChangedOverlay"/>를 띄우는 controller.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BlocklistChangedController : IDisposable
{
    public const string EventMethod = "policy.blocklist.changed";

    private readonly IPipeClient _pipeClient;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private IDisposable? _subscription;
    private bool _disposed;

    public BlocklistChangedController(IPipeClient pipeClient, IUiDispatcher dispatcher, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _pipeClient = pipeClient;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public void Start()
    {
        // Start runs at most once per instance. A second call, or a call after Dispose, throws
        // rather than adding a second subscription.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException("BlocklistChangedController: 이미 Start 호출됨.");
        }
        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (envelope.Method != EventMethod)
        {
            return;
        }

        var payload = envelope.Params;
        string[] added = ReadDomainArray(payload, "addedDomains");
        string[] removed = ReadDomainArray(payload, "removedDomains");
        // An event that names no domains produces neither a log line nor a toast, for example when
        // both arrays are missing or hold only blank strings.
        if (added.Length == 0 && removed.Length == 0)
        {
            return;
        }

        _logger.Information(
            "BlocklistChangedController: 오버레이 띄우기 (added={Added}, removed={Removed})",
            added.Length, removed.Length);

        // The window is created inside the posted callback, so it is built on the UI thread. Any
        // exception there is logged as a warning and does not escape the callback.
        _dispatcher.Post(() =>
        {
            try
            {
                var overlay = new BlocklistChangedOverlay();
                overlay.ShowAndAutoClose(added, removed);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "BlocklistChangedOverlay 띄우기 실패");
            }
        });
    }

    /// <summary>
    /// Any shape other than an object holding an array yields an empty array instead of throwing.
    /// Only non-blank string elements are kept, in order; for example ["a.com", "", 3, null, " "]
    /// becomes ["a.com"].
    /// </summary>
    private static string[] ReadDomainArray(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<string>();
        }
        if (!payload.TryGetProperty(propertyName, out var arr))
        {
            return Array.Empty<string>();
        }
        if (arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        var list = new List<string>(arr.GetArrayLength());
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
        }
        return list.ToArray();
    }

    public void Dispose()
    {
        // Only the first call disposes the subscription. An exception from that is logged at debug
        // level, and the reference is cleared anyway.
        if (_disposed) return;
        _disposed = true;
        try { _subscription?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "BlocklistChangedController: 구독 해제 실패"); }
        _subscription = null;
    }

    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly BlocklistChangedController _parent;

        public Observer(BlocklistChangedController parent) => _parent = parent;

        /// <summary>
        /// Stream completion is ignored and errors are only logged; neither one disposes the
        /// controller.
        /// </summary>
        public void OnCompleted() { }

        public void OnError(Exception error)
        {
            _parent._logger.Warning(error, "BlocklistChangedController: 구독 오류");
        }

        public void OnNext(RpcEnvelope value)
        {
            _parent.HandleEnvelope(value);
        }
    }
}
