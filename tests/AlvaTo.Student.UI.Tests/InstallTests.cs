using AlvaTo.Student.UI.Install;

namespace AlvaTo.Student.UI.Tests;

public sealed class InstallTests
{
    /// <summary>
    /// The order of Definitions is the stop order. The reconciler creates in this order and starts
    /// in reverse, so the service starts before the watchdog.
    /// </summary>
    private static readonly MachineServiceDefinition Watchdog = new("AlvaToWatchdog", "/opt/alvato/current/Watchdog/AlvaTo.Watchdog.exe", @"Watchdog\AlvaTo.Watchdog.exe");
    private static readonly MachineServiceDefinition Service = new("AlvaToService", "/opt/alvato/current/AlvaTo.Service.exe", "AlvaTo.Service.exe");
    private static readonly MachineServiceDefinition[] Definitions = [Watchdog, Service];

    [Theory]
    [InlineData(MachineInstallCommandPolicy.ConfigureArgument, MachineInstallCommandKind.Configure)]
    [InlineData(MachineInstallCommandPolicy.RollbackArgument, MachineInstallCommandKind.Rollback)]
    [InlineData(MachineInstallCommandPolicy.CommitArgument, MachineInstallCommandKind.Commit)]
    [InlineData(MachineInstallCommandPolicy.UninstallPrepareArgument, MachineInstallCommandKind.UninstallPrepare)]
    [InlineData(MachineInstallCommandPolicy.UninstallPrepareWorkerArgument, MachineInstallCommandKind.UninstallPrepareWorker)]
    [InlineData(MachineInstallCommandPolicy.UninstallApplyArgument, MachineInstallCommandKind.UninstallApply)]
    [InlineData(MachineInstallCommandPolicy.UninstallApplyWorkerArgument, MachineInstallCommandKind.UninstallApplyWorker)]
    [InlineData(MachineInstallCommandPolicy.UninstallRollbackArgument, MachineInstallCommandKind.UninstallRollback)]
    [InlineData(MachineInstallCommandPolicy.UninstallRollbackWorkerArgument, MachineInstallCommandKind.UninstallRollbackWorker)]
    [InlineData(MachineInstallCommandPolicy.UninstallCommitArgument, MachineInstallCommandKind.UninstallCommit)]
    public void Each_flag_maps_to_its_command_and_reaches_its_handler(string flag, MachineInstallCommandKind expected)
    {
        // Only an argument array holding exactly one recognised flag maps to a command.
        var command = MachineInstallCommandPolicy.TryGetCommand([flag]);
        Assert.Equal(expected, command);

        var called = new List<MachineInstallCommandKind>();
        // Each handler slot records its own kind. A crossed mapping would therefore put the wrong
        // kind in called, not just an extra one.
        Action Record(MachineInstallCommandKind kind) => () => called.Add(kind);
        // The second argument marks the caller as administrator. The configure handler reports
        // success by returning true, which gives exit code 0.
        var exitCode = MachineInstallCoordinator.ExecutePrivilegedCommand(
            command!.Value, true, () => { called.Add(MachineInstallCommandKind.Configure); return true; },
            Record(MachineInstallCommandKind.Rollback), Record(MachineInstallCommandKind.Commit),
            Record(MachineInstallCommandKind.UninstallPrepare), Record(MachineInstallCommandKind.UninstallPrepareWorker),
            Record(MachineInstallCommandKind.UninstallApply), Record(MachineInstallCommandKind.UninstallApplyWorker),
            Record(MachineInstallCommandKind.UninstallRollback), Record(MachineInstallCommandKind.UninstallRollbackWorker),
            Record(MachineInstallCommandKind.UninstallCommit));
        Assert.Equal(0, exitCode);
        Assert.Equal([expected], called);
    }

    [Fact]
    public void Command_policy_refuses_two_arguments_and_unknown_flags()
    {
        // Two flags, a flag plus an extra argument, a near-miss spelling and an empty array all
        // yield null.
        Assert.Null(MachineInstallCommandPolicy.TryGetCommand([MachineInstallCommandPolicy.ConfigureArgument, MachineInstallCommandPolicy.CommitArgument]));
        Assert.Null(MachineInstallCommandPolicy.TryGetCommand([MachineInstallCommandPolicy.CommitArgument, "--verbose"]));
        Assert.Null(MachineInstallCommandPolicy.TryGetCommand(["--alvato-msi-install-COMMIT"]));
        Assert.Null(MachineInstallCommandPolicy.TryGetCommand([]));
        Assert.True(MachineInstallCommandPolicy.IsConfigureCommand([MachineInstallCommandPolicy.ConfigureArgument]));
    }

    /// <summary>
    /// Every handler throws, so this passes only if the non-administrator path returns 5 before
    /// calling any of them.
    /// </summary>
    [Fact]
    public void A_non_administrator_gets_access_denied_without_any_handler_running()
        => Assert.Equal(5, MachineInstallCoordinator.ExecutePrivilegedCommand(
            MachineInstallCommandKind.Configure, false, () => throw new InvalidOperationException(), () => throw new InvalidOperationException(), () => throw new InvalidOperationException()));

    [Fact]
    public void Legacy_worker_verb_is_recognized_only_on_its_own()
    {
        // Empty arguments mean coordinator, the verb alone means worker, and anything more is
        // invalid. The install policy must not accept the legacy verb, so the two parsers never
        // claim the same arguments.
        var verb = LegacyMachineMigrationCoordinator.WorkerArgument;
        Assert.Equal(LegacyMachineMigrationCommandKind.Coordinator, LegacyMachineMigrationCoordinator.GetCommandKind([]));
        Assert.Equal(LegacyMachineMigrationCommandKind.Worker, LegacyMachineMigrationCoordinator.GetCommandKind([verb]));
        Assert.Equal(LegacyMachineMigrationCommandKind.Invalid, LegacyMachineMigrationCoordinator.GetCommandKind([verb, "--x"]));
        Assert.Null(MachineInstallCommandPolicy.TryGetCommand([verb]));
    }

    [Fact]
    public void Uninstall_rollback_discards_a_prepared_journal_without_restoring()
    {
        // A Prepared journal means nothing was changed yet. Rollback deletes it without calling
        // RestoreServices, which leaves RestoredPlan null.
        var journal = new FakeUninstallJournal { State = CapturedAbsentServices(MachineUninstallRollbackPhase.Prepared) };
        var runtime = new FakeUninstallRuntime();

        var outcome = Executor(journal, runtime).Rollback(Definitions, TimeSpan.FromSeconds(30));

        Assert.Equal(MachineUninstallRollbackOutcome.DiscardedPrepared, outcome);
        Assert.Null(journal.State);
        Assert.Null(runtime.RestoredPlan);
    }

    [Fact]
    public void Uninstall_rollback_restores_an_applying_journal_then_deletes_it()
    {
        // An Applying journal is restored first and deleted only after the restore reports
        // success.
        var journal = new FakeUninstallJournal { State = CapturedAbsentServices(MachineUninstallRollbackPhase.Applying) };
        var runtime = new FakeUninstallRuntime();

        var outcome = Executor(journal, runtime).Rollback(Definitions, TimeSpan.FromSeconds(30));

        Assert.Equal(MachineUninstallRollbackOutcome.Restored, outcome);
        // The services were captured as absent, so restoring means removing both, named in
        // Definitions order.
        Assert.Equal(["AlvaToWatchdog", "AlvaToService"], runtime.RestoredPlan!.ServiceNamesToRemove);
        Assert.Null(journal.State);
    }

    [Fact]
    public void Uninstall_rollback_keeps_the_journal_when_services_cannot_be_restored()
    {
        // A failed restore throws and leaves the journal in place, so the rollback can run again.
        var journal = new FakeUninstallJournal { State = CapturedAbsentServices(MachineUninstallRollbackPhase.Applying) };
        var runtime = new FakeUninstallRuntime { Outcome = MachineServiceReconcileOutcome.VerificationFailed };

        Assert.Throws<InvalidOperationException>(() => Executor(journal, runtime).Rollback(Definitions, TimeSpan.FromSeconds(30)));
        Assert.NotNull(journal.State);
    }

    [Fact]
    public void Reconciler_creates_missing_services_and_starts_them_in_start_order()
    {
        var runtime = new FakeServiceRuntime();
        var hookRan = false;

        var result = new MachineServiceReconciler(runtime).Reconcile(Definitions, TimeSpan.FromSeconds(30), () => hookRan = true);

        Assert.Equal(MachineServiceReconcileOutcome.Succeeded, result.Outcome);
        Assert.True(hookRan);
        // The hook ran, and the calls show create in stop order and start in reverse.
        Assert.Equal(["create AlvaToWatchdog", "create AlvaToService", "start AlvaToService", "start AlvaToWatchdog"], runtime.Calls);
    }

    [Fact]
    public void Reconciler_rejects_a_running_service_that_points_elsewhere_without_touching_it()
    {
        var runtime = new FakeServiceRuntime();
        // This service runs from a path other than the desired one. The reconciler must reject it
        // and name it without stopping it, so Calls stays empty.
        runtime.Services["AlvaToService"] = Snapshot("/tmp/other/AlvaTo.Service.exe", running: true);

        var result = new MachineServiceReconciler(runtime).Reconcile(Definitions, TimeSpan.FromSeconds(30), () => { });

        Assert.Equal(MachineServiceReconcileOutcome.Rejected, result.Outcome);
        Assert.Equal("AlvaToService", result.ServiceName);
        Assert.Empty(runtime.Calls);
    }

    [Fact]
    public void Reconciler_stops_and_reconfigures_its_own_running_service_but_reports_a_pending_delete()
    {
        var runtime = new FakeServiceRuntime();
        // A running service at our own path is stopped first. The missing watchdog is then
        // created, the service reconfigured, and both started in reverse order.
        runtime.Services["AlvaToService"] = Snapshot(Service.DesiredExecutablePath, running: true);
        Assert.Equal(MachineServiceReconcileOutcome.Succeeded, new MachineServiceReconciler(runtime).Reconcile(Definitions, TimeSpan.FromSeconds(30), () => { }).Outcome);
        Assert.Equal(["stop AlvaToService", "create AlvaToWatchdog", "configure AlvaToService", "start AlvaToService", "start AlvaToWatchdog"], runtime.Calls);

        // The same runtime keeps the services from the first pass. Marking one for delete turns
        // the outcome into RebootRequired.
        runtime.Services["AlvaToWatchdog"] = runtime.Services["AlvaToWatchdog"] with { IsMarkedForDelete = true };
        Assert.Equal(MachineServiceReconcileOutcome.RebootRequired, new MachineServiceReconciler(runtime).Reconcile(Definitions, TimeSpan.FromSeconds(30), () => { }).Outcome);
    }

    [Fact]
    public void Uninstall_journal_is_written_replaced_and_read_back_through_its_file_store()
    {
        // This test uses a real file store under a temporary folder, so the JSON round trip is
        // exercised end to end.
        var folder = Directory.CreateTempSubdirectory("alvato-journal-");
        try
        {
            var journal = new MachineUninstallRollbackJournal(new MachineStateFileStore(Path.Combine(folder.FullName, "uninstall-rollback.json")));
            // A journal file that does not exist loads as null.
            Assert.Null(journal.TryLoad());
            var state = CapturedExistingService();

            journal.Save(state);
            Assert.True(MachineUninstallRollbackPolicy.StateMatches(state, journal.TryLoad()!));
            // Save refuses to overwrite an existing journal, so later phase changes must go
            // through Replace.
            Assert.ThrowsAny<IOException>(() => journal.Save(state));

            journal.Replace(state with { Phase = MachineUninstallRollbackPhase.Applying });
            var loaded = journal.TryLoad()!;
            Assert.Equal(MachineUninstallRollbackPhase.Applying, loaded.Phase);
            // Replace keeps the transaction id, which is how later steps tie the journal to one
            // uninstall.
            Assert.Equal(state.TransactionId, loaded.TransactionId);

            journal.Delete();
            Assert.Null(journal.TryLoad());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void A_corrupt_journal_is_reported_rather_than_read_as_absent()
    {
        // Malformed JSON must raise InvalidDataException rather than load as null. A null would
        // read as there being nothing to roll back.
        var path = Path.Combine(Directory.CreateTempSubdirectory("alvato-journal-").FullName, "install-rollback.json");
        File.WriteAllText(path, "{ not json");
        try
        {
            Assert.Throws<InvalidDataException>(() => new MachineServiceRollbackJournal(new MachineStateFileStore(path)).TryLoad());
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    private static MachineUninstallRollbackExecutor Executor(FakeUninstallJournal journal, FakeUninstallRuntime runtime)
        => new(journal, runtime, [], ["AlvaTo Student UI LAN"]);

    /// <summary>
    /// Every definition is captured as a service that does not exist, with no variables, no
    /// firewall rules and the hosts file marked false.
    /// </summary>
    private static MachineUninstallRollbackState CapturedAbsentServices(MachineUninstallRollbackPhase phase)
        => new(
            MachineUninstallRollbackPolicy.CurrentSchemaVersion,
            Definitions.Select(definition => new MachineUninstallServiceState(new(definition.Name, false, null, false, null), null, null)).ToArray(),
            [],
            [],
            new MachineHostsFileState(false, null!, null!),
            phase,
            Guid.NewGuid());

    private static MachineUninstallRollbackState CapturedExistingService()
    {
        // Every nested part is filled in so the round trip covers nested lists, byte arrays, a
        // GUID and optional fields.
        var configuration = MachineServiceRollbackConfiguration.CreateInstallerDefault("AlvaToService") with
        {
            RegistryState = new(1, [0, 0, 0, 0], 1),
        };
        var registry = new MachineRegistryTreeState([new("", [new("ImagePath", 2, [0x22, 0x00])], "O:SYG:SYD:(A;;KA;;;SY)")]);
        var scm = new MachineServiceScmConfigurationState(null, 0, "AlvaTo", 1, ["SeChangeNotifyPrivilege"], 180_000,
            [new(1, 1, Guid.NewGuid(), [new(2, [1, 2, 3])])], null, 0);
        return new(
            MachineUninstallRollbackPolicy.CurrentSchemaVersion,
            [new(new("AlvaToService", true, "\"" + Service.DesiredExecutablePath + "\"", true, configuration), "O:SYD:(A;;CCLCSWRPWPDTLOCRRC;;;SY)", registry, scm)],
            [new("ALVATO_EXAMPLE", null)],
            [],
            new MachineHostsFileState(false, null!, null!),
            MachineUninstallRollbackPhase.Prepared,
            Guid.NewGuid());
    }

    private static MachineServiceSnapshot Snapshot(string executable, bool running)
        => new(running ? ServiceLifecycleState.Running : ServiceLifecycleState.Stopped, running ? 42 : null, true, "\"" + executable + "\"", "LocalSystem", false, running);

    private sealed class FakeUninstallJournal : IMachineUninstallRollbackJournal
    {
        public MachineUninstallRollbackState? State { get; set; }
        public MachineUninstallRollbackState? TryLoad() => State;
        /// <summary>
        /// Unlike the file store, this Save overwrites freely. Refusing an existing journal is
        /// tested only against the real store.
        /// </summary>
        public void Save(MachineUninstallRollbackState state) => State = state;
        public void Replace(MachineUninstallRollbackState state) => State = state;
        public void Delete() => State = null;
    }

    private sealed class FakeUninstallRuntime : IMachineUninstallRollbackRuntime
    {
        public MachineServiceReconcileOutcome Outcome { get; init; } = MachineServiceReconcileOutcome.Succeeded;
        public MachineServiceRollbackPlan? RestoredPlan { get; private set; }
        /// <summary>
        /// The capture methods throw, so any rollback path that tries to capture state fails the
        /// test.
        /// </summary>
        public MachineUninstallServiceState CaptureService(MachineServiceDefinition definition) => throw new NotSupportedException();
        public MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name) => throw new NotSupportedException();
        public IReadOnlyList<MachineFirewallRuleState> CaptureFirewallRules(IReadOnlyCollection<string> ruleNames) => throw new NotSupportedException();
        public MachineHostsFileState CaptureHostsFile() => throw new NotSupportedException();

        public MachineServiceReconcileResult RestoreServices(MachineServiceRollbackPlan plan, IReadOnlyList<MachineServiceDefinition> currentDefinitionsInStopOrder,
            IReadOnlyList<MachineUninstallServiceState> services, TimeSpan budget, Action? restoreExternalState)
        {
            RestoredPlan = plan;
            // This runs the callback so the executor's restore of external state runs as part of
            // the service restore.
            restoreExternalState?.Invoke();
            return new(Outcome, "AlvaToService", "fake");
        }

        public void RestoreMachineEnvironmentVariables(IReadOnlyList<MachineEnvironmentVariableState> variables) { }
        public void RestoreFirewallRules(IReadOnlyCollection<string> knownRuleNames, IReadOnlyList<MachineFirewallRuleState> rules) { }
        public void RestoreHostsFile(MachineHostsFileState hostsFile) { }
    }

    /// <summary>A service manager in memory that stops on request and starts what it created.</summary>
    private sealed class FakeServiceRuntime : IMachineServiceRuntime
    {
        public Dictionary<string, MachineServiceSnapshot> Services { get; } = new();
        public List<string> Calls { get; } = new();

        /// <summary>
        /// A name that is not in the dictionary reports as Missing, which sends the reconciler down
        /// the create path.
        /// </summary>
        public MachineServiceSnapshot Query(string serviceName) => Services.GetValueOrDefault(serviceName, MachineServiceSnapshot.Missing);
        public bool HasSafeSecurityBoundary(string serviceName) => true;
        /// <summary>
        /// No process is ever held, and KillHeldServiceProcess throws, so a test that reaches a
        /// kill fails loudly.
        /// </summary>
        public IServiceProcessLease? TryHoldServiceProcess(string serviceName, MachineServiceSnapshot expectedSnapshot) => null;

        public void RequestStop(string serviceName, int timeoutMilliseconds)
        {
            Calls.Add("stop " + serviceName);
            Services[serviceName] = Services[serviceName] with { State = ServiceLifecycleState.Stopped, ProcessId = null, IsActuallyRunning = false };
        }

        public void KillHeldServiceProcess(string serviceName, IServiceProcessLease processLease, int timeoutMilliseconds) => throw new NotSupportedException();

        public void Configure(MachineServiceDefinition definition, int timeoutMilliseconds)
        {
            Calls.Add("configure " + definition.Name);
            Services[definition.Name] = Snapshot(definition.DesiredExecutablePath, running: false);
        }

        public void Create(MachineServiceDefinition definition, int timeoutMilliseconds)
        {
            Calls.Add("create " + definition.Name);
            Services[definition.Name] = Snapshot(definition.DesiredExecutablePath, running: false);
        }

        public void Start(string serviceName, int timeoutMilliseconds)
        {
            Calls.Add("start " + serviceName);
            Services[serviceName] = Services[serviceName] with { State = ServiceLifecycleState.Running, ProcessId = 7, IsActuallyRunning = true };
        }

        /// <summary>
        /// The clock never advances and Delay returns at once, so no timeout or budget can run out
        /// in these tests.
        /// </summary>
        public void Delay(TimeSpan delay) { }
        public long GetTimestamp() => 0;
        public TimeSpan ElapsedSince(long startedAtTimestamp) => TimeSpan.Zero;
    }
}
