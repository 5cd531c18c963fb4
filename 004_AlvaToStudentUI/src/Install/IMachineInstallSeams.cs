/*
 * Wraps service control operations so install and uninstall logic can run against substitutes.
 * Both runtimes query a snapshot, try to hold the service process against an expected snapshot,
 * request a stop, and kill only a process they hold. The install runtime adds a security boundary
 * check, configure, create and start, while the uninstall runtime adds delete. Mutating calls take
 * a timeout in milliseconds.
 */
namespace AlvaTo.Student.UI.Install;

public interface IMachineServiceRuntime
{
    MachineServiceSnapshot Query(string serviceName);
    bool HasSafeSecurityBoundary(string serviceName);
    IServiceProcessLease? TryHoldServiceProcess(
        string serviceName,
        MachineServiceSnapshot expectedSnapshot
    );
    void RequestStop(string serviceName, int timeoutMilliseconds);

    void KillHeldServiceProcess(
        string serviceName,
        IServiceProcessLease processLease,
        int timeoutMilliseconds
    );
    void Configure(MachineServiceDefinition definition, int timeoutMilliseconds);
    void Create(MachineServiceDefinition definition, int timeoutMilliseconds);
    void Start(string serviceName, int timeoutMilliseconds);
    void Delay(TimeSpan delay);
    long GetTimestamp();
    /// <summary>
    /// Pairs with GetTimestamp, so pass it a value that GetTimestamp returned to measure elapsed
    /// time against a budget.
    /// </summary>
    TimeSpan ElapsedSince(long startedAtTimestamp);
}

/// <summary>
/// Same shape as IMachineServiceRuntime but over MachineServiceSnapshot, with delete instead of
/// create and configure.
/// </summary>
public interface IServiceUninstallRuntime
{
    MachineServiceSnapshot Query(string serviceName);
    IServiceProcessLease? TryHoldServiceProcess(
        string serviceName,
        MachineServiceSnapshot expectedSnapshot
    );
    void RequestStop(string serviceName, int timeoutMilliseconds);

    void KillHeldServiceProcess(
        string serviceName,
        IServiceProcessLease processLease,
        int timeoutMilliseconds
    );
    void RequestDelete(string serviceName, int timeoutMilliseconds);
    void Delay(TimeSpan delay);
    long GetTimestamp();
    TimeSpan ElapsedSince(long startedAtTimestamp);
}
