/*
 * Snapshot of native proctoring sensor state: whether the sensor is running and active, which
 * analyses are permitted, counters of samples received, dropped or rejected, and nested dispatch,
 * voice, camera and vision-exchange diagnostics.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlvaTo.BehaviorAnalysis;

namespace AlvaTo.Service.Backend;

public sealed record NativeProctoringSensorDiagnostics(
    bool Running,
    bool Active,
    bool CameraAnalysisAllowed,
    bool MicAnalysisAllowed,
    bool VisionEnabled,
    long SpectrumReceived,
    long VisionReceived,
    long StoppedSamplesDropped,
    long SensorScopeRejected,
    long VisionScopeRejected,
    long MicConsentRejected,
    long VisionPermissionOrSettingsRejected,
    long PolicyResets,
    long VisionBackoff,
    NativeProctoringDispatchDiagnostics Dispatch,
    ChromeVoiceObservationDiagnostics Voice,
    ChromeVisionObservationDiagnostics Camera,
    ProctoringVisionExchangeDiagnostics Exchange);
