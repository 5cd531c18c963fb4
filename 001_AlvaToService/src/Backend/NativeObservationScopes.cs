using System.Runtime.CompilerServices;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Decides which native observations belong to the current proctoring session. A scope exists
/// only while the session is active; any change of the session, the consent or the analysis
/// settings ends it and raises <see cref="LifecycleChanged"/>. Payloads can be tagged with the
/// scope they were built under and are readable only while that scope is current.
/// </summary>
public sealed class NativeObservationScopes : IDisposable
{
    private readonly object _gate = new();
    private readonly ProctoringSessionContext _sessions;
    private readonly MutableConsentProvider _consent;
    private readonly ProctoringAnalysisSettings _settings;
    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by payload reference, so tags go away with their payloads.
    /// </summary>
    private readonly ConditionalWeakTable<object, NativeObservationScope> _tags = new();
    private (long Session, long Consent, long Settings) _generation;
    private DateTimeOffset _since;
    private bool _disposed;

    /// <summary>
    /// Raised after the session, consent or settings generation moved on.
    /// </summary>
    public event EventHandler? LifecycleChanged;

    public NativeObservationScopes(
        ProctoringSessionContext sessions,
        MutableConsentProvider consent,
        ProctoringAnalysisSettings settings,
        TimeProvider? timeProvider = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _time = timeProvider ?? TimeProvider.System;
        _generation = ReadGeneration();
        _since = _time.GetUtcNow();
        _sessions.Changed += OnChanged;
        _consent.Changed += OnChanged;
        _settings.Changed += OnChanged;
    }

    /// <summary>The analysis toggles of the current session.</summary>
    public ProctoringAnalysisSnapshot AnalysisSettings => _settings.Current;

    /// <summary>
    /// Session, consent and settings generations. Two reads are equal only if none of the three
    /// changed in between.
    /// </summary>
    public (long Session, long Consent, long Settings) GetGeneration()
    {
        lock (_gate) return Refresh();
    }

    /// <summary>The current scope, or null when no session is active.</summary>
    public NativeObservationScope? Capture()
    {
        lock (_gate)
        {
            var generation = Refresh();
            var session = _sessions.Current;
            if (_disposed || !IsActive(session)) return null;
            return new NativeObservationScope(
                session!, generation.Session, generation.Consent, generation.Settings, _since);
        }
    }

    /// <summary>
    /// The current scope for a sensor sample taken at <paramref name="timestamp"/>; null when no
    /// session is active or the sample predates the scope.
    /// </summary>
    public NativeObservationScope? CaptureSensor(DateTimeOffset timestamp)
    {
        var scope = Capture();
        return scope is not null && timestamp >= scope.Since ? scope : null;
    }

    /// <summary>
    /// True when <paramref name="scope"/> is still the scope Capture would give now.
    /// </summary>
    public bool IsCurrent(NativeObservationScope? scope)
    {
        if (scope is null) return false;
        lock (_gate)
        {
            var generation = Refresh();
            var session = _sessions.Current;
            return !_disposed && IsActive(session) &&
                   scope.SessionGeneration == generation.Session &&
                   scope.ConsentGeneration == generation.Consent &&
                   scope.SettingsGeneration == generation.Settings;
        }
    }

    /// <summary>
    /// Records that <paramref name="payload"/> was built under <paramref name="scope"/> and returns
    /// the payload. A payload keeps its first tag.
    /// </summary>
    public T Tag<T>(T payload, NativeObservationScope scope) where T : class
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(scope);
        _tags.TryAdd(payload, scope);
        return payload;
    }

    /// <summary>
    /// The scope <paramref name="payload"/> was tagged with, while that scope is still current.
    /// </summary>
    public NativeObservationScope? Read(object? payload)
        => payload is not null && _tags.TryGetValue(payload, out var scope) && IsCurrent(scope) ? scope : null;

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        _sessions.Changed -= OnChanged;
        _consent.Changed -= OnChanged;
        _settings.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs args)
    {
        bool changed;
        lock (_gate)
        {
            var before = _generation;
            changed = !_disposed && Refresh() != before;
        }
        if (changed) LifecycleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves to the latest generations; the scope start moves with them. Callers hold the gate.
    /// </summary>
    private (long Session, long Consent, long Settings) Refresh()
    {
        var current = ReadGeneration();
        if (current != _generation)
        {
            _generation = current;
            _since = _time.GetUtcNow();
        }
        return _generation;
    }

    private (long Session, long Consent, long Settings) ReadGeneration()
        => (_sessions.GetSnapshot().Generation, _consent.GetSnapshot().Generation, _settings.Generation);

    private static bool IsActive(ProctoringSessionSnapshot? session) =>
        session is not null &&
        !string.IsNullOrWhiteSpace(session.SessionId) &&
        !string.IsNullOrWhiteSpace(session.ClientId) &&
        string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase);
}
