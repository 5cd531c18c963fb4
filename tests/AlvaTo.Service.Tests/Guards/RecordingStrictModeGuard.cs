using AlvaTo.Service.Guards;

namespace AlvaTo.Service.Tests.Guards;

/// <summary>Strict-mode guard double that writes "Id:on"/"Id:off" into a shared call log, or throws when asked to.</summary>
public sealed class RecordingStrictModeGuard(string guardId, List<string> log, bool fails = false) : IStrictModeGuard
{
    public string GuardId => guardId;

    public void ApplyStrictMode(bool strictOn)
    {
        log.Add(guardId + (strictOn ? ":on" : ":off"));
        if (fails) throw new InvalidOperationException("guard failed");
    }
}
