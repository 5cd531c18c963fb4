using AlvaTo.BehaviorAnalysis;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Configuration;
using AlvaTo.Common.Events;
using AlvaTo.Common.Logging;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;
using AlvaTo.Service.BehaviorEngine;
using AlvaTo.Service.Checkin;
using AlvaTo.Service.Evidence;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Guards.Network;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Lockdown;
using AlvaTo.Service.Media;
using AlvaTo.Service.Policy;
using AlvaTo.Service.ScreenShare;
using AlvaTo.Service.Update;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Velopack;

namespace AlvaTo.Service;

/// <summary>
/// AlvaTo.Service entry point: the Windows service <c>AlvaToService</c>. In an interactive session
/// (and off Windows) the same host runs as a console program.
/// </summary>
internal static class Program
{
    /// <summary>SCM name of the service; the watchdog restarts it under this name.</summary>
    public const string ServiceName = "AlvaToService";

    /// <summary>
    /// Returns 0 after a normal host shutdown and 2 when the host throws.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Velopack's install/update hooks run first; a hook invocation exits the process here.
        VelopackApp.Build().Run();

        // The logger is configured before the try so the catch can log a failure of host
        // construction as well as of the run. The finally disposes it on both paths to flush
        // buffered events.
        Logger logger = SerilogBootstrap.Configure("service");
        try
        {
            using IHost host = CreateHost(args, logger);
            // Created before the host runs: the update manager restores the failure policy and
            // recovers a half-applied update at every start.
            host.Services.GetRequiredService<IUpdateManager>();
            await host.RunAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "AlvaTo.Service terminated unexpectedly");
            // Any exception escaping CreateHost, the update manager factory or the run ends here
            // with exit code 2.
            return 2;
        }
        finally
        {
            await logger.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the service host with every hosted service and IPC handler of the service.
    /// <paramref name="workerPipeName"/> is the pipe the screen-share worker connects back to,
    /// <paramref name="analysisPipeName"/> the one the student app pulls camera frames from.
    /// </summary>
    internal static IHost CreateHost(string[] args, Logger logger, string pipeName = "alvato.v1", string workerPipeName = WorkerPipeServer.DefaultPipeName,
        string analysisPipeName = AlvaTo.Common.Ipc.ProctoringAnalysisProtocol.PipeName)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        // Under the SCM this ties the host lifetime to the service named ServiceName. In a console
        // session it has no effect, which lets the same host run interactively.
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
        AddServiceComponents(builder.Services, logger, pipeName, workerPipeName);
        // Registration order between these two calls does not matter for resolution, because
        // services resolve lazily. For example, NativeProctoringSensorReporter takes
        // ProctoringVisionExchange, which is registered afterwards. Hosted services still start in
        // the order they are registered.
        AddVisionAnalysis(builder.Services, logger, analysisPipeName);
        return builder.Build();
    }

    private static void AddServiceComponents(IServiceCollection services, Logger logger, string pipeName, string workerPipeName)
    {
        // One Serilog pipeline for the whole process.
        services.AddSingleton<ILogger>(logger);
        // This one HttpClient is shared by every consumer that takes it from the container. The
        // blocklist client builds its own because it needs a BaseAddress.
        services.AddSingleton(new HttpClient());

        // Shared state.
        services.AddSingleton<ProctoringSessionContext>();
        // Consent starts with every flag off. Later changes arrive through
        // MutableConsentProvider.Changed.
        services.AddSingleton(new MutableConsentProvider(new Consent(false, false, false, false)));
        services.AddSingleton<NativeProctoringControlEventScopes>(sp =>
            new NativeProctoringControlEventScopes(sp.GetRequiredService<ProctoringSessionContext>()));
        services.AddSingleton<IEventBus>(sp => new NativeProctoringControlEventBus(
            new InProcessEventBus(logger), sp.GetRequiredService<NativeProctoringControlEventScopes>()));
        // Off Windows, as with the microphone, the device sensors' stand-in (stubs/DeviceSensors) is attached.
        services.AddSingleton<ISensorBus>(_ =>
        {
            var bus = new InProcessSensorBus();
            if (!OperatingSystem.IsWindows()) bus.Add(new AlvaTo.Stubs.DeviceSensors.StubDeviceSensor(logger));
            return bus;
        });
        services.AddSingleton<ClassroomSessionState>();
        // The bundled behavior rule files are loaded once, when the engine is first resolved.
        services.AddSingleton(sp => new PolicyEngine(BehaviorRuleFileCatalog.LoadBundled(logger), logger));
        services.AddSingleton(sp => new StreamQualityController(logger));
        services.AddSingleton<ProctoringAnalysisSettings>();
        services.AddSingleton<NativeObservationScopes>(sp => new NativeObservationScopes(
            sp.GetRequiredService<ProctoringSessionContext>(),
            sp.GetRequiredService<MutableConsentProvider>(),
            sp.GetRequiredService<ProctoringAnalysisSettings>()));
        services.AddSingleton<NativeObservationMetrics>(sp =>
            new NativeObservationMetrics(sp.GetRequiredService<NativeObservationScopes>()));
        services.AddSingleton<NativeProctoringDeviceStatus>();
        services.AddSingleton<ProctoringMediaContext>();

        // Token stores: DPAPI files on Windows, memory elsewhere.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ITokenStore>(sp => new DpapiTokenStore(logger));
        }
        else
        {
            // Off Windows, tokens do not survive a process restart.
            services.AddSingleton<ITokenStore, InMemoryTokenStore>();
        }

        services.AddSingleton<IValvaNorAuthContextStore>(sp => new DpapiValvaNorAuthContextStore(logger));

        // Local IPC server on the service pipe.
        services.AddSingleton<ILocalIpcServer>(sp => new LocalIpcServer(
            new WindowsLogonSidSecurityPolicy(), logger, pipeName, 16, reauthorizeCommands: false));
        // The host starts hosted services in registration order and stops them in reverse. The IPC
        // server therefore starts before every handler registered after it and stops after them.
        AddHosted(services, sp => new IpcServerHostedService(sp.GetRequiredService<ILocalIpcServer>()));
        AddHosted(services, sp => new EventBusIpcForwarder(
            sp.GetRequiredService<IEventBus>(), sp.GetRequiredService<ILocalIpcServer>(), logger));
        AddHosted(services, sp => new HealthIpcHandlers(sp.GetRequiredService<ILocalIpcServer>(), logger));
        AddHosted(services, sp => new PolicyIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(), sp.GetRequiredService<PolicyEngine>(), logger));

        AddAuth(services, logger);
        AddGuards(services, logger);
        AddCheckin(services, logger);
        AddBackend(services, logger);
        AddBehavior(services, logger);
        AddScreenShare(services, logger, workerPipeName);
        AddIpcHandlers(services, logger);
        AddUpdate(services, logger);
    }

    private static void AddAuth(IServiceCollection services, Logger logger)
    {
        AddHosted(services, sp => new AuthIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(), sp.GetRequiredService<ITokenStore>(), logger));
        AddHosted(services, sp => new ValvaNorAuthIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(), sp.GetRequiredService<IValvaNorAuthContextStore>(), logger));
    }

    private static void AddGuards(IServiceCollection services, Logger logger)
    {
        services.AddAlvaToSensorBackedStrictModeGuards();
        if (OperatingSystem.IsWindows())
        {
            // The WFP network guard is a strict-mode and mode-aware guard on Windows only.
            services.AddSingleton(sp => new Win32WfpNetworkGuard(logger));
            services.AddHostedService(sp => sp.GetRequiredService<Win32WfpNetworkGuard>());
            // The forwarded registrations all resolve the one singleton. The network guard that
            // runs, enforces strict mode and follows mode changes is therefore a single object.
            services.AddSingleton<IStrictModeGuard>(sp => sp.GetRequiredService<Win32WfpNetworkGuard>());
            services.AddSingleton<IModeAwareGuard>(sp => sp.GetRequiredService<Win32WfpNetworkGuard>());

            // The tamper guard keeps the watchdog service alive through the SCM.
            services.AddSingleton<IWatchdogSupervisor>(sp => new ProcessWatchdogSupervisor(
                Path.Combine(AppContext.BaseDirectory, "Watchdog", "AlvaTo.Watchdog.exe"), logger));
            AddHosted(services, sp => new TamperGuardService(
                sp.GetRequiredService<IWatchdogSupervisor>(), sp.GetRequiredService<IEventBus>(), logger));
        }

        // The orchestrator receives whatever IStrictModeGuard registrations exist when it is first
        // resolved, including the WFP guard on Windows.
        services.AddSingleton(sp => new GuardOrchestrator(
            sp.GetServices<IStrictModeGuard>(), sp.GetRequiredService<IEventBus>(), logger));
        // ProcessGuard is registered through AddHosted, so the IModeAwareGuard registration below
        // and ClassStateIpcHandlers resolve this same running instance.
        AddHosted(services, sp => new ProcessGuard(
            new PollingProcessEventSource(logger),
            new ProcessTerminator(logger),
            sp.GetRequiredService<IEventBus>(),
            logger,
            runningProcessSnapshotSource: new RunningProcessSnapshotSource()));
        // The same instance follows every mode and blocklist change through the broadcaster.
        services.AddSingleton<IModeAwareGuard>(sp => sp.GetRequiredService<ProcessGuard>());
        // The broadcaster receives every IModeAwareGuard registration: ProcessGuard, plus the WFP
        // guard on Windows. Both are the same instances the host runs.
        AddHosted(services, sp => new PolicyChangeBroadcaster(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<PolicyEngine>(),
            sp.GetServices<IModeAwareGuard>(),
            logger));
        // Enters and leaves the lockdown on every mode change into or out of Proctoring.
        AddHosted(services, sp => new LockdownOrchestrator(
            sp.GetRequiredService<PolicyEngine>(),
            sp.GetRequiredService<ClassroomSessionState>(),
            sp.GetRequiredService<GuardOrchestrator>(),
            sp.GetRequiredService<ILocalIpcServer>(),
            logger));
    }

    private static void AddCheckin(IServiceCollection services, Logger logger)
    {
        services.AddSingleton<CheckinConsentState>();
        services.AddSingleton(sp => new CheckinCalibrationStore(
            sp.GetRequiredService<ProctoringSessionContext>(), sp.GetRequiredService<MutableConsentProvider>()));
        services.AddSingleton<CheckinCalibratedThresholdProvider>();
        services.AddSingleton<ICheckinPhotoUploader>(sp => new CheckinPhotoUploader(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<RestApiOptions>(),
            sp.GetRequiredService<ProctoringSessionContext>()));
        services.AddSingleton<CheckinSubmissionService>();
    }

    private static void AddBackend(IServiceCollection services, Logger logger)
    {
        // Addresses come from the environment (ALVATO_API_BASE_URL, ALVATO_MEDIA_SERVER_URL, ...).
        services.AddSingleton(RestApiOptions.FromEnvironment());
        // Both option sets are read from the environment once, while services are being
        // registered. Changing the variables later has no effect until the process restarts.
        services.AddSingleton(MediaServerChannelOptions.FromEnvironment());
        services.AddSingleton<IRestApiClient>(sp => new RestApiClient(
            sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ITokenStore>(), sp.GetRequiredService<RestApiOptions>()));

        AddHosted(services, sp => new MediaServerChannel(
            sp.GetRequiredService<MediaServerChannelOptions>(), sp.GetRequiredService<ITokenStore>(), logger));
        // IEmitAckChannel resolves to the same MediaServerChannel the host runs.
        services.AddSingleton<IEmitAckChannel>(sp => sp.GetRequiredService<MediaServerChannel>());
        // Consent is passed as a delegate, so the channel reads the current value at each use
        // rather than the value it had at construction.
        services.AddSingleton<IProctoringEventChannel>(sp => new NativeProctoringEventChannel(
            sp.GetRequiredService<MediaServerChannel>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            () => sp.GetRequiredService<MutableConsentProvider>().Current,
            sp.GetRequiredService<NativeObservationScopes>(),
            logger,
            deviceStatus: sp.GetRequiredService<NativeProctoringDeviceStatus>()));

        services.AddSingleton(sp => new ProctoringProgramPolicySynchronizer(
            sp.GetRequiredService<IRestApiClient>(),
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            sp.GetRequiredService<PolicyEngine>(),
            logger));
        // The blocklist client calls a relative route, so its HttpClient carries the API base address.
        services.AddSingleton(sp => new ProctoringWebBlocklistClient(
            new HttpClient { BaseAddress = sp.GetRequiredService<RestApiOptions>().BaseUrl },
            sp.GetRequiredService<ITokenStore>()));
        services.AddSingleton(sp =>
        {
            var policy = sp.GetRequiredService<PolicyEngine>();
            ProctoringWebPolicySynchronizer? synchronizer = null;
            // The callback closes over this variable so it can call back into the synchronizer it
            // is passed to. The variable is declared null first because the object does not exist
            // while its own constructor arguments are built, so the callback must not run before
            // this assignment completes.
            synchronizer = new ProctoringWebPolicySynchronizer(
                sp.GetRequiredService<ProctoringWebBlocklistClient>(),
                sp.GetRequiredService<ProctoringSessionContext>(),
                (update, _) =>
                {
                    // Applied only while the update still belongs to the current session.
                    synchronizer!.TryApplyCurrent(update, (_, projection) =>
                        policy.ReplaceProctoringDomains(projection.BlockedDomains, projection.AllowedDomains));
                    return Task.CompletedTask;
                },
                logger);
            return synchronizer;
        });
        // The router and ClassroomJoinCoordinator depend on each other. The coordinator takes the
        // router directly, so the router gets a delegate that resolves the coordinator only when a
        // peer id is asked for; a direct GetRequiredService here would form a cycle.
        services.AddSingleton(sp => new MediaServerInboundRouter(
            sp.GetRequiredService<MediaServerChannel>(),
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<PolicyEngine>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            logger,
            sp.GetRequiredService<ProctoringAnalysisSettings>(),
            sp.GetRequiredService<ProctoringProgramPolicySynchronizer>(),
            sp.GetRequiredService<ProctoringWebPolicySynchronizer>(),
            sp.GetRequiredService<StreamQualityController>(),
            () => sp.GetRequiredService<ClassroomJoinCoordinator>().ActiveClassroomInfo.PeerId));
        AddHosted(services, sp => new ClassroomJoinCoordinator(
            sp.GetRequiredService<MediaServerChannel>(),
            sp.GetRequiredService<IRestApiClient>(),
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<PolicyEngine>(),
            logger,
            sp.GetRequiredService<MediaServerInboundRouter>(),
            examMedia: sp.GetRequiredService<ProctoringMediaContext>()));

        // Native proctoring reporters send proctoring:event through the media server channel.
        AddHosted(services, sp => new NativeProctoringSensorReporter(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IProctoringEventChannel>(),
            sp.GetRequiredService<NativeObservationScopes>(),
            sp.GetRequiredService<MutableConsentProvider>(),
            logger,
            sp.GetRequiredService<CheckinCalibratedThresholdProvider>(),
            vision: sp.GetRequiredService<ProctoringVisionExchange>(),
            metrics: sp.GetRequiredService<NativeObservationMetrics>()));
        // The reporter argument resolves the same NativeProctoringSensorReporter singleton the
        // host runs.
        AddHosted(services, sp => new NativeProctoringHeartbeat(
            sp.GetRequiredService<NativeObservationMetrics>(),
            sp.GetRequiredService<ISensorBus>().Events,
            sp.GetRequiredService<IProctoringEventChannel>(),
            sp.GetRequiredService<NativeObservationScopes>(),
            logger,
            reporter: sp.GetRequiredService<NativeProctoringSensorReporter>(),
            deviceStatus: sp.GetRequiredService<NativeProctoringDeviceStatus>()));
        AddHosted(services, sp => new NativeProctoringReadyReporter(
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<IProctoringEventChannel>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            logger,
            completionValidator: CheckinCompletionValidator(sp),
            consentProvider: sp.GetRequiredService<MutableConsentProvider>()));
        AddHosted(services, sp => new NativeProctoringViolationReporter(
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<IProctoringEventChannel>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            logger,
            sp.GetRequiredService<NativeObservationScopes>(),
            controlScopes: sp.GetRequiredService<NativeProctoringControlEventScopes>()));
    }

    private static void AddBehavior(IServiceCollection services, Logger logger)
    {
        services.AddSingleton<BehaviorStateMachine>();
        services.AddSingleton<IEvidenceCollector>(sp => new ContextSnapshotEvidenceCollector(logger, sp.GetRequiredService<PolicyEngine>()));
        AddHosted(services, sp => new BehaviorStateMachineHostedService(
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<BehaviorStateMachine>(),
            logger,
            sp.GetRequiredService<NativeObservationScopes>()));
        AddHosted(services, sp => new BehaviorRuleEvaluationHostedService(
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<PolicyEngine>(),
            sp.GetRequiredService<IEvidenceCollector>(),
            logger,
            sp.GetRequiredService<NativeObservationScopes>()));

        // Microphone analysis: WASAPI on Windows; elsewhere the microphone stand-in (stubs/Microphone).
        // A consent change starts or stops it; its StartAsync checks the microphone consent itself.
        AddHosted(services, sp =>
        {
            var consent = sp.GetRequiredService<MutableConsentProvider>();
            var pipeline = new AudioPipelineHostedService(
                sp.GetRequiredService<ISensorBus>(),
                new ConsentGate(consent.AsProvider()),
                new AudioAnalyzerSensor(
                    OperatingSystem.IsWindows()
                        ? () => new WasapiAudioFrameProducer(logger)
                        : () => new AlvaTo.Stubs.Microphone.StubAudioFrameProducer(),
                    logger),
                logger);
            // The handler is attached when the host resolves this hosted service at start, so
            // consent changes raised earlier start nothing. The handler does not await the start
            // or stop it triggers.
            consent.Changed += (_, e) => _ = e.Current.MicAnalysis
                ? pipeline.StartAsync(CancellationToken.None)
                : pipeline.StopAsync(CancellationToken.None);
            return pipeline;
        });
    }

    private static void AddScreenShare(IServiceCollection services, Logger logger, string workerPipeName)
    {
        // The proxy, relay and screen-share coordinator all take this one pipe server on
        // workerPipeName.
        AddHosted(services, sp => new WorkerPipeServer(logger, workerPipeName));
        AddHosted(services, sp => new WorkerSignalingProxyHost(new WorkerSignalingProxy(
            sp.GetRequiredService<WorkerPipeServer>(),
            sp.GetRequiredService<IEmitAckChannel>(),
            logger,
            forceRejoinForRoom: (roomId, ct) => sp.GetRequiredService<ClassroomJoinCoordinator>().ForceRejoinAsync(roomId, ct),
            joinedSessionProvider: () => sp.GetRequiredService<ClassroomJoinCoordinator>().JoinedSession!)));
        AddHosted(services, sp => new WorkerStatsRelayHost(new WorkerStatsRelay(
            sp.GetRequiredService<WorkerPipeServer>(),
            sp.GetRequiredService<ILocalIpcServer>(),
            logger,
            sp.GetRequiredService<StreamQualityController>())));
        AddHosted(services, sp => new StreamQualityIpcBroadcasterHostedService(new StreamQualityIpcBroadcaster(
            sp.GetRequiredService<StreamQualityController>(), sp.GetRequiredService<ILocalIpcServer>(), logger)));
        AddHosted(services, sp => new PolicyStreamQualityBridgeHostedService(new PolicyStreamQualityBridge(
            sp.GetRequiredService<PolicyEngine>(), sp.GetRequiredService<StreamQualityController>(), logger)));
        AddHosted(services, sp =>
        {
            // The teacher's media policy and monitor events arrive through the inbound router.
            var router = sp.GetRequiredService<MediaServerInboundRouter>();
            var mediaPolicy = ProctoringMediaControlPolicy.Default;
            // The coordinator reads the policy through the delegate passed below, so it always
            // sees whatever the router last raised. Until the first MediaPolicyChanged it is the
            // default policy.
            router.MediaPolicyChanged += (_, e) => mediaPolicy = e.Current;
            var coordinator = new ScreenShareCoordinator(
                ScreenShareConfig.FromEnvironment(),
                new WorkerProcessLauncher(logger),
                sp.GetRequiredService<WorkerPipeServer>(),
                sp.GetRequiredService<StreamQualityController>(),
                sp.GetRequiredService<PolicyEngine>(),
                sp.GetRequiredService<ProctoringSessionContext>(),
                sp.GetRequiredService<CheckinConsentState>(),
                sp.GetRequiredService<MutableConsentProvider>(),
                () => sp.GetRequiredService<ClassroomJoinCoordinator>().JoinedSession,
                logger,
                pipeName: workerPipeName,
                sessionNotifier: OperatingSystem.IsWindows() ? new SystemEventsSessionChangeNotifier(logger) : null,
                mediaPolicy: () => mediaPolicy);
            // These subscriptions are attached only after the coordinator exists, because the
            // handlers call into it. Stopped events pass no camera request.
            router.MonitorStarted += (_, e) => coordinator.ApplyMonitorEvent(e.EventName, e.ClientId, e.TargetClientIds, e.RequestsCamera);
            router.MonitorStopped += (_, e) => coordinator.ApplyMonitorEvent(e.EventName, e.ClientId, e.TargetClientIds);
            return coordinator;
        });
    }

    /// <summary>
    /// Camera analysis: the camera's frames go to the vision exchange, the student app pulls them
    /// over the analysis pipe and completes them with metrics, which reach the sensor reporter.
    /// </summary>
    private static void AddVisionAnalysis(IServiceCollection services, Logger logger, string analysisPipeName)
    {
        services.AddSingleton(sp => new ProctoringVisionExchange(
            sp.GetRequiredService<NativeObservationScopes>(),
            sp.GetRequiredService<MutableConsentProvider>(),
            sp.GetRequiredService<ISensorBus>()));
        // This handler gets its own server instance on the analysis pipe. It is separate from the
        // ILocalIpcServer singleton on the service pipe and is not registered in the container.
        AddHosted(services, sp => new ProctoringAnalysisIpcHandlers(
            new LocalIpcServer(new WindowsLogonSidSecurityPolicy(), logger, analysisPipeName, 16, reauthorizeCommands: false),
            sp.GetRequiredService<ProctoringVisionExchange>(),
            logger));
        // Camera analysis: Media Foundation on Windows; elsewhere the camera stand-in (stubs/Camera).
        AddHosted(services, sp => new ProctoringVisionCamera(
            OperatingSystem.IsWindows() ? new MediaFoundationFrameProducer(logger) : new AlvaTo.Stubs.Camera.StubFrameProducer(),
            sp.GetRequiredService<ProctoringVisionExchange>(),
            sp.GetRequiredService<NativeObservationScopes>(),
            logger));
    }

    private static void AddIpcHandlers(IServiceCollection services, Logger logger)
    {
        AddHosted(services, sp => new ClassStateIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<ClassroomSessionState>(),
            sp.GetRequiredService<PolicyEngine>(),
            logger,
            sp.GetRequiredService<GuardOrchestrator>(),
            sp.GetRequiredService<ProcessGuard>()));
        AddHosted(services, sp => new CheckinFlowIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            sp.GetRequiredService<CheckinConsentState>(),
            sp.GetRequiredService<CheckinSubmissionService>(),
            (sessionId, ct) => sp.GetRequiredService<ScreenShareCoordinator>().StartCheckinShareAsync(sessionId, ct),
            sessionId => sp.GetRequiredService<ScreenShareCoordinator>().GetCheckinShareStatus(sessionId),
            sp.GetRequiredService<MutableConsentProvider>()));
        AddHosted(services, sp => new DesktopGuardIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            sp.GetRequiredService<PolicyEngine>(),
            sp.GetRequiredService<CheckinConsentState>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<NativeProctoringControlEventScopes>(),
            logger));
        AddHosted(services, sp => new GazeCalibrationIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            new PupilGazeCalibrationCoordinator(sp.GetRequiredService<ISensorBus>()),
            logger));
        AddHosted(services, sp => new HeadNeutralCalibrationIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<ISensorBus>(),
            sp.GetRequiredService<MutableConsentProvider>(),
            new CalibrationCadenceSource(logger),
            logger));
        AddHosted(services, sp => new IndependentProctoringIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<ProctoringSessionContext>(),
            sp.GetRequiredService<MutableConsentProvider>(),
            logger));
        AddHosted(services, sp => new MediaServerIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(),
            sp.GetRequiredService<MediaServerChannel>(),
            logger,
            sp.GetRequiredService<StreamQualityController>()));
        AddHosted(services, sp => new ScreenLockIpcHandlers(sp.GetRequiredService<ILocalIpcServer>(), logger));
        AddHosted(services, sp => new ProctoringClientEventIpcHandlers(
            sp.GetRequiredService<ILocalIpcServer>(), sp.GetRequiredService<IEventBus>(), logger,
            CheckinCompletionValidator(sp)));
        // GuardOrchestrator is resolved only when an exit is requested. An unset environment
        // variable is passed as an empty string.
        AddHosted(services, sp => new QaEmergencyExitHandler(
            sp.GetRequiredService<ILocalIpcServer>(),
            ct => sp.GetRequiredService<GuardOrchestrator>().ApplyAsync(false, ct),
            Environment.GetEnvironmentVariable(AlvaTo.Common.Ipc.QaEmergencyExit.EnvironmentVariable) ?? string.Empty,
            logger));
        // The escape passcode is checked against a digest the build does not carry, so escape stays refused.
        AddHosted(services, sp => new LockdownEscapeHandler(
            sp.GetRequiredService<ILocalIpcServer>(),
            new PasscodeValidator(NativeClientIdentity.FromAssembly(typeof(Program).Assembly).BuildChannel, null),
            sp.GetRequiredService<LockdownOrchestrator>(),
            logger));
    }

    /// <summary>
    /// A check-in completion counts only for the session and client whose photo the check-in
    /// submission accepted.
    /// </summary>
    private static Func<System.Text.Json.JsonElement, bool> CheckinCompletionValidator(IServiceProvider sp)
    {
        // The service is resolved once per validator. Both callers receive the same singleton, so
        // both see the same accepted photos.
        var submissions = sp.GetRequiredService<CheckinSubmissionService>();
        // GetProperty throws when either property is missing. A JSON null makes GetString return
        // null, which makes the check false.
        return payload => payload.GetProperty("sessionId").GetString() is { } sessionId
            && payload.GetProperty("clientId").GetString() is { } clientId
            && submissions.HasAcceptedPhoto(sessionId, clientId);
    }

    private static void AddUpdate(IServiceCollection services, Logger logger)
    {
        services.AddSingleton<IUpdateManager>(sp =>
        {
            // The feed is "releases/" resolved against the API base URL. A base ending ".../api/"
            // gives ".../api/releases/", while ".../api" without the trailing slash loses its last
            // segment and gives ".../releases/".
            var manager = new VelopackUpdateManager(UpdateFeedUrl(), logger);
            ((IInterruptedUpdateRecovery)manager).RecoverInterruptedApply();
            return manager;
        });
        AddHosted(services, sp => new UpdateCheckService(sp.GetRequiredService<IUpdateManager>(), logger));
    }

    /// <summary>Release feed of the build channel, beside the API host.</summary>
    private static string UpdateFeedUrl() =>
        new Uri(new Uri(NativeClientEnvironment.Current.ApiBaseUrl), "releases/").AbsoluteUri;

    /// <summary>
    /// Registers the singleton and the hosted service as one instance; passing the factory to
    /// AddHostedService would create a second instance with its own subscriptions. The hosted
    /// registration hands out a forwarder, so the container disposes the instance only once.
    /// </summary>
    private static void AddHosted<T>(IServiceCollection services, Func<IServiceProvider, T> factory)
        where T : class, IHostedService
    {
        // T itself is registered so that other factories can GetRequiredService<T> and get the
        // instance the host runs, as the ProcessGuard and MediaServerChannel lookups do.
        services.AddSingleton(factory);
        services.AddSingleton<IHostedService>(sp => new HostedInstance(sp.GetRequiredService<T>()));
    }

    /// <summary>Starts and stops a singleton that the container owns and disposes.</summary>
    private sealed class HostedInstance(IHostedService inner) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => inner.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken) => inner.StopAsync(cancellationToken);
    }
}
