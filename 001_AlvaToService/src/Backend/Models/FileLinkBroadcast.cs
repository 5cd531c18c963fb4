/*
 * Extends the classroom broadcast envelope with optional group and file-link ids, serialized under
 * the JSON names shown.
 */
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend.Models;

public sealed record FileLinkBroadcast : ClassroomBroadcastEnvelope
{
    [JsonPropertyName("groupId")]
    public string? GroupId { get; init; }

    [JsonPropertyName("filelinkId")]
    public string? FilelinkId { get; init; }
}
