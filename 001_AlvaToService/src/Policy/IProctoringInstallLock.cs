/*
 * Defines the contract for blocking installation changes while proctoring is active, plus a no-op
 * implementation. The session-identity members have default bodies: the single-argument enter
 * forwards to the parameterless one, identity lookup reports DifferentIdentity, exit reports
 * failure, and the two-argument exit ignores allowLegacyMarker. DisabledProctoringInstallLock
 * never blocks, reports NotPresent, always exits successfully, and hands out one shared lease
 * whose Dispose does nothing.
 */
namespace AlvaTo.Service.Policy;

public interface IProctoringInstallLock
{
    void InitializeAtServiceStartup();
    void EnterProctoring();
    void ExitProctoring();
    bool IsInstallationChangeBlocked();
    IDisposable TryAcquireInstallationChangeLease();

    // Default no-ops keep narrow lock test doubles source-compatible while the
    // service boundary uses the concrete session-identity methods.
    public void EnterProctoring(string sessionIdentity) => EnterProctoring();

    /// <summary>
    /// The default never reports a matching session, so an implementation that does not override
    /// this cannot be treated as owning one.
    /// </summary>
    public ProctoringInstallMarkerIdentityState GetProctoringSessionIdentityState(string sessionIdentity)
        => ProctoringInstallMarkerIdentityState.DifferentIdentity;

    public bool TryExitProctoringSession(string sessionIdentity) => false;

    public bool TryExitProctoringSession(string sessionIdentity, bool allowLegacyMarker)
        => TryExitProctoringSession(sessionIdentity);
}

internal sealed class DisabledProctoringInstallLock : IProctoringInstallLock
{
    /// <summary>
    /// A private constructor leaves Instance as the only way to obtain this lock.
    /// </summary>
    private DisabledProctoringInstallLock()
    {
    }

    public static DisabledProctoringInstallLock Instance { get; } = new();

    public void InitializeAtServiceStartup()
    {
    }

    public void EnterProctoring()
    {
    }

    public void EnterProctoring(string sessionIdentity)
    {
    }

    public void ExitProctoring()
    {
    }

    /// <summary>
    /// NotPresent here, unlike the interface default, signals that no proctoring marker exists at
    /// all.
    /// </summary>
    public ProctoringInstallMarkerIdentityState GetProctoringSessionIdentityState(string sessionIdentity)
        => ProctoringInstallMarkerIdentityState.NotPresent;

    public bool TryExitProctoringSession(string sessionIdentity) => true;

    public bool TryExitProctoringSession(string sessionIdentity, bool allowLegacyMarker) => true;

    public bool IsInstallationChangeBlocked() => false;

    public IDisposable TryAcquireInstallationChangeLease()
        => DisabledLease.Instance;

    /// <summary>
    /// Instances are shared and Dispose does nothing, so repeated or missing disposal has no
    /// effect.
    /// </summary>
    private sealed class DisabledLease : IDisposable
    {
        public static DisabledLease Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
