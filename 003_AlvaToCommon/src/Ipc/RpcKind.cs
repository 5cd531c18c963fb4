namespace AlvaTo.Common.Ipc;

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
