using AlvaTo.Common.Guards;

namespace AlvaTo.Service.Guards;

/// <summary>
/// 서로 다른 프로세스 이벤트 소스가 같은 파이프라인에 합류하도록 축약한 프로세스 시작 관측값.
/// </summary>
public sealed record ProcessStartObservation(
    int Pid,
    string ProcessName,
    string? ImagePath,
    int? ParentPid,
    DateTimeOffset Timestamp);

internal static class ProcessEventIdentifier
{
    /// <summary>
    /// Falls back to "unknown" so callers always get a non-null name.
    /// </summary>
    public static string RequiredBasename(string? processName) =>
        OptionalBasename(processName) ?? "unknown";

    public static string? OptionalBasename(string? value) =>
        ProcessNameNormalizer.ExtractExecutableBasename(value);
}
