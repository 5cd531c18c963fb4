/*
 * Pairs the chosen settings action with the web settings to apply, if any.
 */
namespace AlvaTo.Service.Backend;

internal sealed record ProctoringSessionSettingsApplicationDecision(
    ProctoringSessionSettingsApplicationAction Action,
    ProctoringWebControlSettingsResolution? WebSettings);
