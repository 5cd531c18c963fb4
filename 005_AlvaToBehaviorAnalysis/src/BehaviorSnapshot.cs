using System;

namespace AlvaTo.BehaviorAnalysis;

/// <summary>
/// Immutable per-tick behavior snapshot consumed by the behavior rules.
/// Contains only counters and booleans — never any pixel data.
/// </summary>
/// <param name="Timestamp">Timestamp of this snapshot.</param>
/// <param name="GazePitchDeg">Gaze pitch in degrees.</param>
/// <param name="GazeYawDeg">Gaze yaw in degrees.</param>
/// <param name="HeadPitchDeg">Head pitch in degrees.</param>
/// <param name="FaceCount">Number of faces the detector reported this tick.</param>
/// <param name="InFrame">True when the expected student is in frame.</param>
/// <param name="HandInWritingZone">True when the hand observer reports a hand inside the writing zone.</param>
/// <param name="VoiceActive">True when the voice observer has heard voiced speech.</param>
/// <param name="OsFocusOnApp">True when the OS foreground window currently hosts the app.</param>
/// <param name="ObjectPhoneVisible">True when the object detector saw a phone this tick.</param>
/// <param name="ObjectWatchVisible">True when the object detector saw a watch this tick.</param>
/// <param name="KeystrokesInLast200ms">Rolling keystroke count over the last 200 ms.</param>
/// <param name="FaceHidden">True when nothing face-like was seen this tick (the face may be covered).</param>
/// <param name="FacePartial">True when the face appears to be partly covered.</param>
/// <param name="ObjectEarbudVisible">True when an earbud was seen this tick.</param>
/// <param name="ObjectPaperVisible">True when paper or a note was seen this tick.</param>
/// <param name="SuspiciousHotkeyObserved">True when a suspicious hotkey chord was observed this tick.</param>
public sealed record BehaviorSnapshot(
    DateTimeOffset Timestamp,
    double GazePitchDeg,
    double GazeYawDeg,
    double HeadPitchDeg,
    int FaceCount,
    bool InFrame,
    bool HandInWritingZone,
    bool VoiceActive,
    bool OsFocusOnApp,
    bool ObjectPhoneVisible,
    bool ObjectWatchVisible,
    int KeystrokesInLast200ms,
    bool FaceHidden = false,
    bool FacePartial = false,
    bool ObjectEarbudVisible = false,
    bool ObjectPaperVisible = false,
    bool SuspiciousHotkeyObserved = false)
{
    /// <summary>
    /// Per-modality evidence timestamps and timer policy. Null preserves the historic synthetic
    /// test behavior where every supplied field is simultaneously assumed available.
    /// </summary>
    public BehaviorEvidence? Evidence { get; init; }

    /// <summary>
    /// Current evidence not older than the freshness threshold. Keyboard and hotkey events use
    /// the 200 ms <see cref="BehaviorEvidence.EventWindow"/>; all other modalities age across
    /// <see cref="BehaviorEvidence.MaximumAge"/>. Missing evidence is unknown, never healthy.
    /// </summary>
    public BehaviorModality Available => Evidence?.AvailableAt(Timestamp) ?? BehaviorModality.All;

    /// <summary>
    /// True only when every flag in required is available; passing None always returns true, and
    /// one stale modality in a combined mask makes the whole check false.
    /// </summary>
    public bool Has(BehaviorModality required) => (Available & required) == required;

    /// <summary>
    /// Without evidence this falls back to the snapshot timestamp, so every modality reads as
    /// observed this tick; an evidence record with a null slot also falls back to Timestamp.
    /// </summary>
    public DateTimeOffset ObservedAt(BehaviorModality modality)
        => Evidence?.ObservedAt(modality) ?? Timestamp;
}
