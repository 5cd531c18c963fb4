/*
 * Turns one Windows native BehaviorSnapshot into DSL signal samples. CreateCandidates yields a
 * fixed sequence of typed samples from snapshot fields. CreateSamples then keeps only those whose
 * modality, found by ModalityFor, the snapshot reports as present, and restamps each with that
 * modality's observation time. Numeric angles that are NaN or infinite are dropped, while boolean
 * and count signals are always emitted as candidates. The supported type names are exposed both as
 * an ordered list and as a case-sensitive set.
 */
using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>Windows 네이티브 관찰 결과를 표준 DSL 신호표로 변환한다.</summary>
internal static class BehaviorSignalSamplePolicy
{
    /// <summary>
    /// Ordered catalogue of type names that backs both public views below. A name added here with
    /// no ModalityFor arm maps to the default union of modalities.
    /// </summary>
    private static readonly string[] s_supportedSignalTypes =
    [
        "gaze.pitch",
        "gaze.yaw",
        "headPose.pitch",
        "presence.faceCount",
        "presence.in_frame",
        "hand.detected.in_writing_zone",
        "hand.detected.holding_paper",
        "audio.voiced",
        "os.focus.on_app",
        "os.foreground.ours",
        "object.phone.visible",
        "object.watch.visible",
        "object.earbud.visible",
        "object.paper.visible",
        "keystrokes.last200ms",
        "face.hidden",
        "face.partial",
        "hotkey.screenshot.observed"
    ];

    /// <summary>
    /// The ordinal comparer makes membership case-sensitive, so "Gaze.Pitch" is not found.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> s_supportedSignalTypeSet =
        System.Collections.Frozen.FrozenSet.ToFrozenSet(
            s_supportedSignalTypes,
            System.StringComparer.Ordinal);

    /// <summary>
    /// Read-only wrapper over the same array, keeping declaration order for callers.
    /// </summary>
    private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> s_supportedSignalTypeList =
        Array.AsReadOnly(s_supportedSignalTypes);

    public static IReadOnlyList<string> SupportedSignalTypes => s_supportedSignalTypeList;

    public static IReadOnlySet<string> SupportedSignalTypeSet => s_supportedSignalTypeSet;

    public static IEnumerable<SignalSample> CreateSamples(BehaviorSnapshot snapshot)
    {
        // Lazy, so nothing is read from the snapshot until enumerated. A candidate is kept only if
        // snapshot.Has accepts its modality. Its timestamp, first set to snapshot.Timestamp, is
        // replaced by ObservedAt for that modality, so samples from one call can carry different
        // times.
        return CreateCandidates(snapshot)
            .Where(sample => snapshot.Has(ModalityFor(sample.Type)))
            .Select(sample => sample with { Timestamp = snapshot.ObservedAt(ModalityFor(sample.Type)) });
    }

    /// <summary>
    /// Maps a signal type to the modality whose presence gates it. Several types share a modality:
    /// both gaze angles go to Gaze, and every object flag plus hand.detected.holding_paper goes to
    /// Objects. Any unlisted type gets the union of every modality named here.
    /// </summary>
    internal static BehaviorModality ModalityFor(string type) => type switch
    {
        "gaze.pitch" or "gaze.yaw" => BehaviorModality.Gaze,
        "headPose.pitch" => BehaviorModality.HeadPose,
        "presence.faceCount" or "presence.in_frame" => BehaviorModality.Presence,
        "hand.detected.in_writing_zone" => BehaviorModality.Hand,
        "audio.voiced" => BehaviorModality.Voice,
        "os.foreground.ours" or "os.focus.on_app" => BehaviorModality.Foreground,
        "object.phone.visible"
            or "object.watch.visible"
            or "object.paper.visible"
            or "object.earbud.visible"
            or "hand.detected.holding_paper" => BehaviorModality.Objects,
        "keystrokes.last200ms" => BehaviorModality.Keyboard,
        "face.partial" or "face.hidden" => BehaviorModality.FaceAppearance,
        "hotkey.screenshot.observed" => BehaviorModality.Hotkey,
        _ => BehaviorModality.Presence | BehaviorModality.Hand | BehaviorModality.Voice | BehaviorModality.Gaze | BehaviorModality.HeadPose | BehaviorModality.Objects | BehaviorModality.Foreground | BehaviorModality.Keyboard | BehaviorModality.Hotkey | BehaviorModality.FaceAppearance
    };

    /// <summary>
    /// Yields in a fixed order, and only the three angle signals can be skipped. presence.faceCount
    /// and keystrokes.last200ms carry their count as the value and are active when it is above
    /// zero, e.g. FaceCount 2 gives value 2, active true.
    /// </summary>
    private static IEnumerable<SignalSample> CreateCandidates(BehaviorSnapshot snapshot)
    {
        if (TryCreateNumeric("gaze.pitch", snapshot.GazePitchDeg, snapshot.Timestamp, out var gazePitch))
        {
            yield return gazePitch;
        }

        if (TryCreateNumeric("gaze.yaw", snapshot.GazeYawDeg, snapshot.Timestamp, out var gazeYaw))
        {
            yield return gazeYaw;
        }

        if (TryCreateNumeric("headPose.pitch", snapshot.HeadPitchDeg, snapshot.Timestamp, out var headPitch))
        {
            yield return headPitch;
        }

        yield return new SignalSample("presence.faceCount", snapshot.FaceCount, snapshot.FaceCount > 0, snapshot.Timestamp);
        yield return BoolSignal("presence.in_frame", snapshot.InFrame, snapshot.Timestamp);
        yield return BoolSignal("hand.detected.in_writing_zone", snapshot.HandInWritingZone, snapshot.Timestamp);
        // Fed from ObjectPaperVisible, the same field as object.paper.visible, so the two always
        // agree within a snapshot.
        yield return BoolSignal("hand.detected.holding_paper", snapshot.ObjectPaperVisible, snapshot.Timestamp);
        yield return BoolSignal("audio.voiced", snapshot.VoiceActive, snapshot.Timestamp);
        yield return BoolSignal("os.focus.on_app", snapshot.OsFocusOnApp, snapshot.Timestamp);
        // Shares OsFocusOnApp with os.focus.on_app above.
        yield return BoolSignal("os.foreground.ours", snapshot.OsFocusOnApp, snapshot.Timestamp);
        yield return BoolSignal("object.phone.visible", snapshot.ObjectPhoneVisible, snapshot.Timestamp);
        yield return BoolSignal("object.watch.visible", snapshot.ObjectWatchVisible, snapshot.Timestamp);
        yield return BoolSignal("object.earbud.visible", snapshot.ObjectEarbudVisible, snapshot.Timestamp);
        yield return BoolSignal("object.paper.visible", snapshot.ObjectPaperVisible, snapshot.Timestamp);
        yield return new SignalSample("keystrokes.last200ms", snapshot.KeystrokesInLast200ms, snapshot.KeystrokesInLast200ms > 0, snapshot.Timestamp);
        yield return BoolSignal("face.hidden", snapshot.FaceHidden, snapshot.Timestamp);
        yield return BoolSignal("face.partial", snapshot.FacePartial, snapshot.Timestamp);
        yield return BoolSignal("hotkey.screenshot.observed", snapshot.SuspiciousHotkeyObserved, snapshot.Timestamp);
    }

    private static bool TryCreateNumeric(
        string type,
        double value,
        DateTimeOffset timestamp,
        out SignalSample sample)
    {
        // Non-finite angles give no sample. The out value is a zeroed, inactive placeholder that
        // the caller ignores when false is returned.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            sample = new SignalSample(type, 0d, false, timestamp);
            return false;
        }

        // Active means non-zero, so an exact 0 degree reading is inactive, while -12.5 gives value
        // -12.5, active true.
        sample = new SignalSample(type, value, value != 0d, timestamp);
        return true;
    }

    /// <summary>
    /// True becomes value 1 and false becomes 0, with the flag copied to Active.
    /// </summary>
    private static SignalSample BoolSignal(string type, bool value, DateTimeOffset timestamp)
        => new(type, value ? 1d : 0d, value, timestamp);
}
