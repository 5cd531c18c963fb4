using System.ServiceProcess;

namespace AlvaTo.Watchdog;

/// <summary>
/// Minimal least-privilege SCM capability used by
/// <see cref="ServiceRecovery"/>. Deliberately exposes no process access
/// rights, no SYSTEM token, privilege, APC, or arbitrary process-handle API.
/// </summary>
public interface IServiceRecoverySession
{
    /// <summary>
    /// This value is as fresh as the last Refresh call, so callers refresh before reading it.
    /// </summary>
    ServiceControllerStatus Status { get; }

    /// <summary>
    /// The caller refuses to recover the service when this is true.
    /// </summary>
    bool IsDisabled { get; }

    void Refresh();

    /// <summary>Initiates control-operation STOP without waiting.</summary>
    void RequestStop();

    /// <summary>Initiates a normal service start; success is idempotent.</summary>
    void Start();
}
