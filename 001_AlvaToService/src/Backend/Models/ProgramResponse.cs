/*
 * These are payload shapes for a program list. ProgramsResponse wraps an optional list, and every
 * program field is nullable, so absent JSON fields simply stay null.
 */
namespace AlvaTo.Service.Backend.Models;

public sealed class ProgramResponse
{
    public string? ProgramId { get; init; }
    public string? KorName { get; init; }
    public string? EngName { get; init; }
    public string? Alias { get; init; }
    public string? Web { get; init; }
    public string? Windows { get; init; }
    public string? Android { get; init; }
    public string? Ios { get; init; }
    public string? Icon { get; init; }
}

public sealed class ProgramsResponse
{
    public List<ProgramResponse>? Programs { get; init; }
}
