namespace AlvaTo.Service.Policy;

/// <summary>
/// Module-facing enforcement rule
/// (<c>{ id, program_id, exe_name, webpage_name, is_allowed, day_max }</c>).
/// </summary>
public sealed record Programconfig(
    Guid Id,
    Guid ProgramId,
    string ExeName,
    string WebpageName,
    bool IsAllowed,
    int DayMax);
