/*
 * Holds the latest source timestamp for each behavior modality and turns them into the set of
 * modalities that are fresh at a given moment. AvailableAt walks a fixed list of ten modalities
 * and looks each one up through ObservedAt. It ORs in every modality whose timestamp passes the
 * age check. Keyboard and hotkey use the shorter event window, and all other modalities use the
 * general maximum age.
 */
using System;

namespace AlvaTo.BehaviorAnalysis;

/// <summary>Latest source timestamp for each selectable behavior modality.</summary>
public sealed record BehaviorEvidence
{
    /// <summary>Freshness deadline for behavior evidence.</summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keep keyboard and hotkey events usable only for genuinely adjacent event windows,
    /// independently of the general freshness decision.
    /// </summary>
    public static readonly TimeSpan EventWindow = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// A null timestamp means there is no evidence for that modality, so it never counts as
    /// available.
    /// </summary>
    public DateTimeOffset? GazeAt { get; init; }
    public DateTimeOffset? HeadPoseAt { get; init; }
    public DateTimeOffset? PresenceAt { get; init; }
    public DateTimeOffset? HandAt { get; init; }
    public DateTimeOffset? VoiceAt { get; init; }
    public DateTimeOffset? ForegroundAt { get; init; }
    public DateTimeOffset? ObjectsAt { get; init; }
    public DateTimeOffset? KeyboardAt { get; init; }
    public DateTimeOffset? HotkeyAt { get; init; }
    public DateTimeOffset? FaceAppearanceAt { get; init; }

    /// <summary>
    /// Any value not matched here yields null, so AvailableAt never treats it as available.
    /// </summary>
    public DateTimeOffset? ObservedAt(BehaviorModality modality) => modality switch
    {
        BehaviorModality.Gaze => GazeAt,
        BehaviorModality.HeadPose => HeadPoseAt,
        BehaviorModality.Presence => PresenceAt,
        BehaviorModality.Hand => HandAt,
        BehaviorModality.Voice => VoiceAt,
        BehaviorModality.Foreground => ForegroundAt,
        BehaviorModality.Objects => ObjectsAt,
        BehaviorModality.Keyboard => KeyboardAt,
        BehaviorModality.Hotkey => HotkeyAt,
        BehaviorModality.FaceAppearance => FaceAppearanceAt,
        _ => null,
    };

    public BehaviorModality AvailableAt(DateTimeOffset now)
    {
        var available = BehaviorModality.None;
        foreach (BehaviorModality modality in new[]
        {
            BehaviorModality.Gaze, BehaviorModality.HeadPose, BehaviorModality.Presence,
            BehaviorModality.Hand, BehaviorModality.Voice, BehaviorModality.Foreground,
            BehaviorModality.Objects, BehaviorModality.Keyboard, BehaviorModality.Hotkey,
            BehaviorModality.FaceAppearance
        })
        {
            var maximumAge = modality is BehaviorModality.Keyboard or BehaviorModality.Hotkey
                ? EventWindow
                : MaximumAge;
            // Timestamps later than now are rejected, and the age bound is strict: a keystroke 150
            // ms old passes, but one exactly 200 ms old does not.
            if (ObservedAt(modality) is { } observedAt && now >= observedAt && now - observedAt < maximumAge)
                available |= modality;
        }
        // With no timestamps set, the result stays None.
        return available;
    }
}
