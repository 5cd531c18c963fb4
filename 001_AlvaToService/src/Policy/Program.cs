namespace AlvaTo.Service.Policy;

/// <summary>
/// Module-facing enforcement policy
/// (<c>{ id, alias, web, pc }</c>).
/// </summary>
public sealed record Program(
    Guid Id,
    string Alias,
    string Web,
    string Pc);
