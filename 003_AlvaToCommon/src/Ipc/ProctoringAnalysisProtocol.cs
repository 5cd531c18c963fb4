namespace AlvaTo.Common.Ipc;

public static class ProctoringAnalysisProtocol
{
    /// <summary>
    /// The v1 suffix is part of the pipe name, so both ends must use the same string.
    /// </summary>
    public const string PipeName = "alvato.analysis.v1";
    public const string Pull = "analysis.frame.pull";
    public const string Complete = "analysis.frame.complete";
}
