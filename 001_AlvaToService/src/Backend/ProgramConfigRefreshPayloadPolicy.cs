using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Resolves the group id of a program-config refresh payload, falling back to its "params" object.
/// </summary>
internal static class ProgramConfigRefreshPayloadPolicy
{
    public static ProgramConfigRefreshPayloadFields Resolve(JsonElement payload)
    {
        // A top-level groupId wins. "params" is read only when the top-level value is missing or
        // blank.
        var groupId = Normalize(JsonPayloadFieldReader.TryGetString(payload, "groupId", true));
        if (groupId == null && JsonPayloadFieldReader.TryGetObject(payload, "params") is { } parameters)
            groupId = Normalize(JsonPayloadFieldReader.TryGetString(parameters, "groupId", true));

        return new ProgramConfigRefreshPayloadFields(groupId);
    }

    /// <summary>
    /// Blank or whitespace-only ids count as absent, so the "params" fallback still applies.
    /// </summary>
    private static string? Normalize(string? groupId)
        => string.IsNullOrWhiteSpace(groupId) ? null : groupId;
}

internal sealed record ProgramConfigRefreshPayloadFields(string? GroupId);
