namespace AlvaTo.Service.Backend.Models;

/// <summary>
/// Reply of the REST active-classroom lookup. Classroom is null when no class is running.
/// </summary>
public sealed class ActiveClassroomResponse
{
    public ActiveClassroom? Classroom { get; init; }
}
