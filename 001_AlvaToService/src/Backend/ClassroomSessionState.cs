namespace AlvaTo.Service.Backend;

/// <summary>
/// Whether a class is currently on, as last set through class.state.set or the legacy
/// cAPI.setClassOn/setClassOff methods. Ending a lockdown reads it to return to FocusTime during a
/// class and to Idle otherwise.
/// </summary>
public sealed class ClassroomSessionState
{
    private volatile bool _classActive;

    /// <summary>True between a class-on and the next class-off.</summary>
    public bool IsClassActive => _classActive;

    public void SetClassActive(bool active) => _classActive = active;
}
