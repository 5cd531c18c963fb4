namespace AlvaTo.Service.Backend;

/// <summary>
/// The session, consent and analysis-settings generations an observation was made under. An
/// observation stays reportable only while <see cref="NativeObservationScopes.IsCurrent"/> holds
/// for its scope.
/// </summary>
/// <param name="Session">The active session the observation belongs to.</param>
/// <param name="SessionGeneration">Generation of the session context at capture.</param>
/// <param name="ConsentGeneration">Generation of the consent at capture.</param>
/// <param name="SettingsGeneration">Generation of the analysis settings at capture.</param>
/// <param name="Since">When these generations became current; older samples do not belong here.</param>
public sealed record NativeObservationScope(
    ProctoringSessionSnapshot Session,
    long SessionGeneration,
    long ConsentGeneration,
    long SettingsGeneration,
    DateTimeOffset Since);
