/*
 * Chooses how session web-control settings are applied. Missing settings defer to the fallback
 * policy. Settings without web fields may be skipped. Anything else is applied as given. The
 * decision carries the settings only for ApplyWebSettings; every other outcome returns null
 * settings.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionSettingsApplicationPolicy
{
    public static ProctoringSessionSettingsApplicationDecision Resolve(
        ProctoringWebControlSettingsResolution? webSettings,
        bool applyWhenMissingSettings,
        bool failClosedWhenMissingSettings,
        bool applyWhenNoWebFields)
    {
        if (webSettings is null)
        {
            var missingAction = ProctoringSessionSettingsFallbackPolicy.ResolveMissingSettings(
                applyWhenMissingSettings,
                failClosedWhenMissingSettings);
            // Converts the fallback's missing-settings action into the matching application
            // action. Any other value, including Skip, becomes Skip.
            return new ProctoringSessionSettingsApplicationDecision(
                missingAction switch
                {
                    ProctoringSessionSettingsMissingAction.ResetToAllowlist => ProctoringSessionSettingsApplicationAction.ResetToAllowlist,
                    ProctoringSessionSettingsMissingAction.FailClosedBlockAllWeb => ProctoringSessionSettingsApplicationAction.FailClosedBlockAllWeb,
                    _ => ProctoringSessionSettingsApplicationAction.Skip
                },
                WebSettings: null);
        }

        // When applyWhenNoWebFields is false, settings without web fields are skipped. When it is
        // true, they fall through and are applied anyway.
        if (!applyWhenNoWebFields && !webSettings.HasWebFields)
        {
            return new ProctoringSessionSettingsApplicationDecision(
                ProctoringSessionSettingsApplicationAction.Skip,
                WebSettings: null);
        }

        return new ProctoringSessionSettingsApplicationDecision(
            ProctoringSessionSettingsApplicationAction.ApplyWebSettings,
            webSettings);
    }
}
