/*
 * Holds the current set of analysis toggles, a generation counter bumped on each real change, and
 * a Changed event. Apply merges boolean fields from a settings object. A switch to a different
 * session or client id, seen through the session context's Changed event, resets every toggle to
 * defaults. Reads and updates go through one lock, and Changed is raised only after the lock is
 * released.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

public sealed class ProctoringAnalysisSettings : IDisposable
{
    private readonly object _gate = new();
    private readonly ProctoringSessionContext _sessions;
    private ProctoringAnalysisSnapshot _current = new();
    /// <summary>
    /// Captured at construction, so a later session event that keeps the same session and client
    /// ids does not reset the toggles.
    /// </summary>
    private (string? Session, string? Client) _identity;
    private long _generation;
    public ProctoringAnalysisSnapshot Current { get { lock (_gate) return _current; } }
    public long Generation { get { lock (_gate) return _generation; } }
    public event EventHandler? Changed;
    public ProctoringAnalysisSettings(ProctoringSessionContext sessions)
    { _sessions = sessions; _identity = Identity(); _sessions.Changed += OnSessionChanged; }

    public void Apply(JsonElement settings)
    {
        if (settings.ValueKind != JsonValueKind.Object) return;
        // Keys match case-sensitively. A missing key or a non-boolean value keeps the previous
        // setting, e.g. "visionEnabled":"true" as a string changes nothing.
        bool Read(string name, bool previous) => settings.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : previous;
        lock (_gate)
        {
            var next = _current with
            {
                VisionEnabled=Read("visionEnabled",_current.VisionEnabled), BodyPoseEnabled=Read("bodyPoseEnabled",_current.BodyPoseEnabled), KeystrokeCollect=Read("keystrokeCollect",_current.KeystrokeCollect),
                PointerCollect=Read("pointerCollect",_current.PointerCollect), ScrollCollect=Read("scrollCollect",_current.ScrollCollect), TabSwitchDetect=Read("tabSwitchDetect",_current.TabSwitchDetect),
                WindowFocusDetect=Read("windowFocusDetect",_current.WindowFocusDetect), ExternalStorageMonitor=Read("externalStorageMonitor",_current.ExternalStorageMonitor), SystemMonitor=Read("systemMonitor",_current.SystemMonitor),
                NetworkMonitor=Read("networkMonitor",_current.NetworkMonitor)
            };
            // Value equality: an Apply that changes no toggle leaves the generation unchanged and
            // raises no event.
            if (next == _current) return;
            _current = next;
            _generation++;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    private (string? Session, string? Client) Identity()
    { var session=_sessions.Current; return (session?.SessionId, session?.ClientId); }
    private void OnSessionChanged(object? sender, EventArgs args)
    {
        var next=Identity();
        lock (_gate)
        {
            if (_identity==next) return;
            _identity=next; _current = new ProctoringAnalysisSnapshot(); _generation++;
        }
        Changed?.Invoke(this,EventArgs.Empty);
    }
    /// <summary>
    /// After Dispose, session changes no longer reset these toggles.
    /// </summary>
    public void Dispose() => _sessions.Changed -= OnSessionChanged;
}
