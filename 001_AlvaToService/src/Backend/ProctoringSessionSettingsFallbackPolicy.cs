/*
 * Picks the response to missing settings from two flags; failClosedWhenMissingSettings only
 * matters when applyWhenMissingSettings is true.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionSettingsFallbackPolicy
{
    public static ProctoringSessionSettingsMissingAction ResolveMissingSettings(
        bool applyWhenMissingSettings,
        bool failClosedWhenMissingSettings)
    {
        if (!applyWhenMissingSettings)
        {
            return ProctoringSessionSettingsMissingAction.Skip;
        }

        // For example, (true, true) blocks all web access and (true, false) resets to the
        // allowlist.
        return failClosedWhenMissingSettings
            ? ProctoringSessionSettingsMissingAction.FailClosedBlockAllWeb
            : ProctoringSessionSettingsMissingAction.ResetToAllowlist;
    }
}
