/*
 * Decides whether the local student runner should ignore a proctoring event, by comparing
 * normalized target ids and the sender id with the local peer id. Events outside the four
 * lifecycle names are never ignored. A list with any concrete target overrides the sender id,
 * which counts only for view-request and view-end.
 */
using AlvaTo.Common.Text;

namespace AlvaTo.Service.ScreenShare;

internal static class ScreenShareMonitorTargetPolicy
{
    private const string _proctoringViewRequestEvent = "proctoring:view-request";
    private const string _proctoringViewEndEvent = "proctoring:view-end";
    private const string _proctoringMonitorStartedEvent = "proctoring:monitor-started";
    private const string _proctoringMonitorStoppedEvent = "proctoring:monitor-stopped";

    /// <summary>
    /// Returns true to ignore. For example, with local id "a" and ids that normalize to themselves:
    /// targets ["b"] gives true, ["a"] gives false, and no targets on a view-request from "b" gives
    /// true.
    /// </summary>
    public static bool ShouldIgnoreForLocalStudent(
        string eventName,
        string? clientId,
        IReadOnlyList<string> targetClientIds,
        string? localPeerId)
    {
        ArgumentNullException.ThrowIfNull(eventName);
        ArgumentNullException.ThrowIfNull(targetClientIds);

        var viewControl = string.Equals(eventName, _proctoringViewRequestEvent, StringComparison.Ordinal)
            || string.Equals(eventName, _proctoringViewEndEvent, StringComparison.Ordinal);
        var monitorLifecycle = viewControl
            || string.Equals(eventName, _proctoringMonitorStartedEvent, StringComparison.Ordinal)
            || string.Equals(eventName, _proctoringMonitorStoppedEvent, StringComparison.Ordinal);
        if (!monitorLifecycle)
        {
            return false;
        }

        var normalizedLocalPeerId = TargetClientIdNormalizer.Normalize(localPeerId);
        if (normalizedLocalPeerId is null)
        {
            // An anonymous student runner cannot match a concrete destination. Ignore any request
            // that names one so two local students never stay receivers.
            return targetClientIds.Any(target => TargetClientIdNormalizer.Normalize(target) is not null)
                || (viewControl && TargetClientIdNormalizer.Normalize(clientId) is not null);
        }

        // Targets that normalize to null are skipped, so a list holding only such entries acts
        // like an empty one.
        var hasConcreteTarget = false;
        foreach (var target in targetClientIds)
        {
            var normalized = TargetClientIdNormalizer.Normalize(target);
            if (normalized is null)
            {
                continue;
            }
            hasConcreteTarget = true;
            if (string.Equals(normalized, normalizedLocalPeerId, StringComparison.Ordinal))
            {
                return false;
            }
        }
        if (hasConcreteTarget)
        {
            return true;
        }

        // Monitor started and stopped events with no concrete target apply to every student.
        if (!viewControl)
        {
            return false;
        }

        // A view request without a usable sender id is accepted, and one naming another sender is
        // ignored.
        var normalizedSender = TargetClientIdNormalizer.Normalize(clientId);
        return normalizedSender is not null && !string.Equals(
            normalizedSender,
            normalizedLocalPeerId,
            StringComparison.Ordinal);
    }
}
