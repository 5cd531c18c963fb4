/*
 * Tracks two lock sources, policy strict mode and screen lock, and reports the overlay as active
 * while either one is set. Payloads are parsed by ProctoringLockdownPayloadPolicy, and a payload
 * with no readable value changes nothing.
 */
using System.Text.Json;
using AlvaTo.Student.UI.Policy;

namespace AlvaTo.Student.UI.Lockdown;

public sealed class LockdownOverlayState
{
    public event EventHandler<bool>? IsActiveChanged;

    private bool _policyStrictActive;
    private bool _screenLockActive;

    public bool IsActive => _policyStrictActive || _screenLockActive;

    public bool UpdateFromPolicyEvent(JsonElement payload)
    {
        var strict = ProctoringLockdownPayloadPolicy.TryExtractStrict(payload);
        if (!strict.HasValue)
        {
            return false;
        }

        return SetSourceActive(ref _policyStrictActive, strict.Value);
    }

    /// <summary>
    /// Only sets the policy flag; an active screen lock still keeps IsActive true.
    /// </summary>
    internal bool ForceSet(bool value)
    {
        return SetSourceActive(ref _policyStrictActive, value);
    }

    public bool UpdateFromScreenLockEvent(JsonElement payload)
    {
        var locked = ProctoringLockdownPayloadPolicy.TryExtractScreenLock(payload);
        if (!locked.HasValue)
        {
            return false;
        }

        return SetSourceActive(ref _screenLockActive, locked.Value);
    }

    public void Release()
    {
        var previous = IsActive;
        _policyStrictActive = false;
        _screenLockActive = false;
        if (previous) IsActiveChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Raises IsActiveChanged and returns true only when the combined value flips; for example,
    /// with both sources on, clearing screen lock stores false but IsActive stays true, so nothing
    /// is raised.
    /// </summary>
    private bool SetSourceActive(ref bool source, bool value)
    {
        if (source == value)
        {
            return false;
        }

        var previous = IsActive;
        source = value;
        var current = IsActive;
        if (previous == current)
        {
            return false;
        }

        IsActiveChanged?.Invoke(this, current);
        return true;
    }
}
