/*
 * Lists the possible outcomes for applying session web settings, including skipping.
 */
namespace AlvaTo.Service.Backend;

internal enum ProctoringSessionSettingsApplicationAction
{
    Skip,
    ResetToAllowlist,
    FailClosedBlockAllWeb,
    ApplyWebSettings
}
