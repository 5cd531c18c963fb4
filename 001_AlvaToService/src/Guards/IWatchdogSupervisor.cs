/*
 * The states a registered watchdog service lookup can report, plus its process id.
 */
namespace AlvaTo.Service.Guards;

internal enum WatchdogServiceState
{
    Missing = 0,
    Active,
    Stopped,
    Untrusted
}

internal readonly record struct WatchdogServiceSnapshot(
    WatchdogServiceState State,
    int? ProcessId);
