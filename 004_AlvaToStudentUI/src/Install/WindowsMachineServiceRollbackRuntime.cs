namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Windows side of the install rollback: captures the services and machine environment before
/// the installer changes them and puts them back when the install is rolled back.
/// </summary>
internal sealed class WindowsMachineServiceRollbackRuntime : IMachineServiceRollbackRuntime
{
    /// <summary>
    /// Query and Reconcile share one service runtime, so the reconciler reads the same kind of
    /// snapshots that callers get from Query.
    /// </summary>
    private readonly WindowsMachineServiceRuntime _services = new();

    public MachineServiceSnapshot Query(string serviceName) => _services.Query(serviceName);

    public MachineServiceRollbackConfiguration QueryConfiguration(string serviceName)
        => WindowsServiceRollbackConfigurationRuntime.Query(serviceName);

    public void RestoreConfiguration(string serviceName, MachineServiceRollbackConfiguration configuration)
        => WindowsServiceRollbackConfigurationRuntime.Restore(serviceName, configuration);

    public MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name)
        => WindowsRegistrySnapshotRuntime.CaptureMachineEnvironmentVariable(name);

    public void RestoreMachineEnvironmentVariables(IReadOnlyList<MachineEnvironmentVariableState> variables)
        => WindowsRegistrySnapshotRuntime.RestoreMachineEnvironmentVariables(variables);

    /// <summary>
    /// Each call builds a new uninstaller, and Reconcile a new reconciler, so no state carries over
    /// between rollback calls.
    /// </summary>
    public bool Remove(IReadOnlyCollection<string> serviceNames, TimeSpan budget)
        => new BoundedServiceUninstaller(new WindowsServiceUninstallRuntime()).Remove(serviceNames, budget);

    public MachineServiceReconcileResult Reconcile(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        TimeSpan budget,
        Action beforeStart)
        => new MachineServiceReconciler(_services).Reconcile(definitionsInStopOrder, budget, beforeStart);
}
