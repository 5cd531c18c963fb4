using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend.Models;

/// <summary>
/// The running class of <see cref="ActiveClassroomResponse"/>. Either id may be missing; the
/// room policy falls back from one to the other.
/// </summary>
public sealed class ActiveClassroom
{
    public string? ClassroomId { get; init; }
    public string? GroupId { get; init; }

    /// <summary>
    /// Accepts true/false, 0/1 and their string forms. A missing field stays false.
    /// </summary>
    [JsonConverter(typeof(FlexibleBooleanJsonConverter))]
    public bool ScreenLocked { get; init; }
}
