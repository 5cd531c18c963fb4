namespace AlvaTo.Service.Tests.Core;

/// <summary>A clock the test moves by hand; timers still come from the system.</summary>
internal sealed class ManualClock(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;

    public override DateTimeOffset GetUtcNow() => Now;
}
