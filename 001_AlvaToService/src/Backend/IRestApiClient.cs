using AlvaTo.Service.Backend.Models;

namespace AlvaTo.Service.Backend;

/// <summary>
/// The LMS REST calls the backend jobs make, each authorized with the stored LMS token.
/// </summary>
public interface IRestApiClient
{
    /// <summary>The class the client is currently in, or null when none is running.</summary>
    Task<ActiveClassroomResponse?> GetActiveClassroomAsync(string clientId, CancellationToken ct);

    /// <summary>The program master list.</summary>
    Task<IReadOnlyList<ProgramResponse>> GetProgramsAsync(CancellationToken ct);

    /// <summary>The program configs of one class group.</summary>
    Task<IReadOnlyList<ProgramconfigResponse>> GetProgramconfigsByGroupIdAsync(string groupId, CancellationToken ct);

    /// <summary>The program rows of one proctoring session, or null when they cannot be read.</summary>
    Task<IReadOnlyList<ProctoringSessionProgram>?> GetProctoringProgramsAsync(string sessionId, CancellationToken ct);
}
