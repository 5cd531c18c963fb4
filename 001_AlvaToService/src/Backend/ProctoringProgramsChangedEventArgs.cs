/*
 * Carries the session and program list that a refresh has just applied to ProgramsChanged
 * handlers.
 */
using AlvaTo.Service.Backend.Models;

namespace AlvaTo.Service.Backend;

public sealed class ProctoringProgramsChangedEventArgs(
    ProctoringSessionSnapshot session,
    IReadOnlyList<ProctoringSessionProgram> programs) : EventArgs
{
    public ProctoringSessionSnapshot Session { get; } = session;
    public IReadOnlyList<ProctoringSessionProgram> Programs { get; } = programs;
}
