/*
 * Tags published control events with the proctoring session they belong to, so consumers can later
 * check whether an event still applies. The bus wrapper records the origin just before forwarding
 * each envelope. The scopes object keeps that origin in a weak table keyed by the envelope
 * instance, and Read returns it only while the same session generation is still active. A
 * generation change, seen through the session's Changed event or during capture, moves a cutoff
 * forward so earlier-stamped events are not tied to the new session.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Backend;

public sealed class NativeProctoringControlEventBus(IEventBus inner, NativeProctoringControlEventScopes scopes) : IEventBus
{
    private readonly IEventBus _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    private readonly NativeProctoringControlEventScopes _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
    public Task PublishAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ct.ThrowIfCancellationRequested();
        // Capture runs before forwarding so that subscribers calling Read on this envelope already
        // find its origin.
        _scopes.CaptureAtPublication(envelope);
        return _inner.PublishAsync(envelope, ct);
    }
    /// <summary>
    /// Subscriptions pass straight through, and handlers receive the same envelope instances that
    /// were captured.
    /// </summary>
    public IDisposable Subscribe(Func<RpcEnvelope, CancellationToken, Task> handler) => _inner.Subscribe(handler);
}

public sealed class NativeProctoringControlEventScopes : IDisposable
{
    private readonly ProctoringSessionContext _session;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Weak keys let an origin disappear together with its envelope. Lookups match the envelope
    /// instance, not its content.
    /// </summary>
    private readonly ConditionalWeakTable<RpcEnvelope, Origin> _origins = new();
    private long _generation;
    private DateTimeOffset _validSince;
    private bool _disposed;
    public NativeProctoringControlEventScopes(ProctoringSessionContext session, TimeProvider? timeProvider = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _time = timeProvider ?? TimeProvider.System;
        _generation = _session.GetSnapshot().Generation;
        // Events stamped before this object was constructed never receive a scope.
        _validSince = _time.GetUtcNow();
        _session.Changed += OnSessionChanged;
    }
    internal void CaptureAtPublication(RpcEnvelope envelope)
    {
        lock (_gate)
        {
            if (_disposed || envelope.Kind != "event" || !IsControl(envelope.Method)) return;
            // GetValue caches whatever CaptureOrigin returns, including a null scope, so a
            // rejected envelope stays rejected if it is published again.
            _origins.GetValue(envelope, _ => CaptureOrigin(envelope));
        }
    }
    public NativeProctoringControlEventScope? Read(RpcEnvelope envelope)
    {
        lock (_gate)
        {
            if (_disposed || !_origins.TryGetValue(envelope, out var origin) || origin.Scope is null) return null;
            var current = _session.GetSnapshot();
            // A captured scope is withdrawn once the generation moves on or the session leaves the
            // active state.
            return current.Generation == origin.Scope.SessionGeneration && IsActive(current.Session) ? origin.Scope : null;
        }
    }
    private Origin CaptureOrigin(RpcEnvelope envelope)
    {
        var current = _session.GetSnapshot();
        if (!IsActive(current.Session)) return new(null);
        var now = _time.GetUtcNow(); RefreshGeneration(current.Generation, now);
        // Example: the generation changes at 12:00:05. An event stamped 12:00:04 and captured
        // afterwards falls before _validSince and gets a null scope.
        if (!TryTimestamp(envelope, now, out var timestamp) || timestamp < _validSince || timestamp > now) return new(null);
        return new(new(current.Session, current.Generation, timestamp));
    }
    private void OnSessionChanged(object? sender, EventArgs args) { lock (_gate) if (!_disposed) RefreshGeneration(_session.GetSnapshot().Generation, _time.GetUtcNow()); }
    private void RefreshGeneration(long generation, DateTimeOffset now)
    {
        if (_generation == generation) return;
        _generation = generation; _validSince = now;
    }
    private static bool IsActive(ProctoringSessionSnapshot? session) => session is not null && !string.IsNullOrWhiteSpace(session.SessionId) && !string.IsNullOrWhiteSpace(session.ClientId) && string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase);
    private static bool TryTimestamp(RpcEnvelope envelope, DateTimeOffset now, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (envelope.Params.ValueKind != JsonValueKind.Object) return false;
        // Only web navigation blocks may omit a timestamp, and they are stamped with the capture
        // time.
        if (!envelope.Params.TryGetProperty("timestamp", out var value))
        {
            timestamp = now;
            return envelope.Method == "proctoring.webNavigationBlocked";
        }
        if (value.ValueKind == JsonValueKind.String) return DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
        // Numbers are read as Unix milliseconds. Values outside the DateTimeOffset range make
        // FromUnixTimeMilliseconds throw, and that is mapped to false.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var ms))
            try { timestamp = DateTimeOffset.FromUnixTimeMilliseconds(ms); return true; } catch (ArgumentOutOfRangeException) { return false; }
        return false;
    }
    private static bool IsControl(string method) => method is "tamper.process.blocked" or "display.multiMonitorBlocked" or "block.remoteControlDetected" or "block.virtualCameraDetected" or "usb.deviceInsertedBlocked" or "clipboard.blockedInStrict" or "hotkey.observed" or "input.keyBlocked" or "proctoring.webNavigationBlocked";
    /// <summary>
    /// The flag is set under the lock so later captures and reads return early. Unsubscribing
    /// happens outside the lock.
    /// </summary>
    public void Dispose() { lock (_gate) _disposed = true; _session.Changed -= OnSessionChanged; }
    private sealed record Origin(NativeProctoringControlEventScope? Scope);
}

public sealed record NativeProctoringControlEventScope(ProctoringSessionSnapshot Session, long SessionGeneration, DateTimeOffset ObservedAt);
