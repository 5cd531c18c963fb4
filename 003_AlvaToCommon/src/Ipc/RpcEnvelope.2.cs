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

/// <summary>
/// Message kinds carried by the JSON wire envelope.
/// </summary>
public static class RpcKind
{
    /// <summary>
    /// Response and Error are reply kinds; the first four originate a message.
    /// </summary>
    public const string Command = "command";
    public const string Query = "query";
    public const string Event = "event";
    public const string Stream = "stream";
    public const string Response = "response";
    public const string Error = "error";
}
