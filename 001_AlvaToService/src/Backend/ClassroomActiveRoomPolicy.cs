/*
 * Picks a media room id and a policy group id from an active classroom response, each falling back
 * to the other's value when its own is missing or blank.
 */
using AlvaTo.Service.Backend.Models;

namespace AlvaTo.Service.Backend;

internal readonly record struct ClassroomActiveRoomResolution(
    string? MediaRoomId,
    string? PolicyGroupId);

internal static class ClassroomActiveRoomPolicy
{
    public static ClassroomActiveRoomResolution Resolve(
        ActiveClassroomResponse? active)
    {
        var classroomId = Normalize(active?.Classroom?.ClassroomId);
        var groupId = Normalize(active?.Classroom?.GroupId);
        // Example: ClassroomId "  " and GroupId "g1" give ("g1", "g1"), while both blank give both
        // null.
        return new ClassroomActiveRoomResolution(
            classroomId ?? groupId,
            groupId ?? classroomId);
    }

    private static string? Normalize(string? value)
    {
        // Whitespace-only ids become null, so the fallback above treats them as absent.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
