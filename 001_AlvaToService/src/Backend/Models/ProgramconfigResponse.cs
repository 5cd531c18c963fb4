/*
 * These are per-program configuration entries and their list wrapper. The two typed fields are
 * read leniently, so backends that send them as strings still deserialize.
 */
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend.Models;

public sealed class ProgramconfigResponse
{
    public string? ProgramconfigId { get; init; }
    public string? ProgramId { get; init; }
    public string? ClientId { get; init; }
    public string? GroupId { get; init; }

    /// <summary>
    /// DayMax accepts a JSON number or a numeric string such as "5". When it is absent it stays 0.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int DayMax { get; init; }

    [JsonConverter(typeof(FlexibleBooleanJsonConverter))]
    public bool IsAllowed { get; init; }
}

public sealed class ProgramconfigsResponse
{
    public List<ProgramconfigResponse>? Programconfigs { get; init; }
}
