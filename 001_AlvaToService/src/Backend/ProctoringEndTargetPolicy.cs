/*
 * Picks the mode after proctoring ends: FocusTime while a class is active, otherwise Idle.
 */
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

internal static class ProctoringEndTargetPolicy
{
    public static PolicyMode Resolve(bool classActive)
        => classActive ? PolicyMode.FocusTime : PolicyMode.Idle;
}
