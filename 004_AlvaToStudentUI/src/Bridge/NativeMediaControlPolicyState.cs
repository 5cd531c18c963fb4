/*
 * Holds host info and the last server-sent consent under one lock and hands out host-info
 * snapshots. In each snapshot, camera and microphone consent are narrowed by the media control
 * policy, if one has been applied. Every public method builds its snapshot inside the same lock as
 * its change, so a caller sees the state its own update produced.
 */
using AlvaTo.Common.Bridge;
using static AlvaTo.Student.UI.Bridge.FpHostChannel;

namespace AlvaTo.Student.UI.Bridge;

internal sealed class NativeMediaControlPolicyState
{
    private readonly object _gate = new();
    private FpHostInfo _hostInfo;
    private Consent _serverConsent;
    private MediaControlPolicy? _mediaControlPolicy;

    public NativeMediaControlPolicyState(FpHostInfo initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _hostInfo = initial;
        // Server consent is kept apart from _hostInfo.Consent, so each snapshot recomputes the
        // narrowing from the latest server value and narrowings never compound.
        _serverConsent = initial.Consent;
    }

    public FpHostInfo Snapshot()
    {
        lock (_gate)
        {
            return BuildSnapshotLocked();
        }
    }

    public FpHostInfo ApplyMediaControlPolicy(MediaControlPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        lock (_gate)
        {
            // Applying any policy also turns StrictProctoring on, and no method here turns it back
            // off.
            _mediaControlPolicy = policy;
            _hostInfo = _hostInfo with
            {
                Capabilities = _hostInfo.Capabilities with { StrictProctoring = true },
            };
            return BuildSnapshotLocked();
        }
    }

    public FpHostInfo ApplyConsentSnapshot(Consent consent)
    {
        ArgumentNullException.ThrowIfNull(consent);
        lock (_gate)
        {
            _serverConsent = consent;
            return BuildSnapshotLocked();
        }
    }

    private FpHostInfo BuildSnapshotLocked()
        => _hostInfo with { Consent = BuildEffectiveConsentLocked() };

    private Consent BuildEffectiveConsentLocked()
    {
        if (_mediaControlPolicy is not { } policy)
        {
            return _serverConsent;
        }

        // A policy can only clear a flag, never set one. If the server sends CameraStream true and
        // neither StudentCameraSelfControl nor TeacherOverrideCamera is set, the result is false;
        // either flag keeps it true.
        return _serverConsent with
        {
            CameraStream = _serverConsent.CameraStream && AllowsCamera(policy),
            MicStream = _serverConsent.MicStream && AllowsMicrophone(policy),
        };
    }

    private static bool AllowsCamera(MediaControlPolicy policy)
        => policy.StudentCameraSelfControl || policy.TeacherOverrideCamera;

    private static bool AllowsMicrophone(MediaControlPolicy policy)
        => policy.StudentMicrophoneSelfControl || policy.TeacherOverrideMicrophone;
}
