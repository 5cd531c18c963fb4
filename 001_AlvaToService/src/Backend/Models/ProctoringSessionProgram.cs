/*
 * Because of JsonRequired, deserialization fails when ProgramId or IsBlocked is absent. The
 * session id and the platform fields stay null if omitted.
 */
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend.Models;

public sealed record ProctoringSessionProgram
{
    [JsonRequired]
    public required string ProgramId { get; init; }

    [JsonRequired]
    public required bool IsBlocked { get; init; }

    public string? SessionId { get; init; }
    public string? Windows  { get; init; }
    public string? Web      { get; init; }
}
