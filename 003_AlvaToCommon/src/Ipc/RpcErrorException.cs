namespace AlvaTo.Common.Ipc;

/// <summary>
/// An "error" reply to a command, carrying the peer's error code and message.
/// </summary>
public sealed class RpcErrorException : Exception
{
    public RpcErrorException(string method, string code, string message)
        : base($"{method}: {code}: {message}")
    {
        Method = method;
        ErrorCode = code;
    }

    /// <summary>The method the failed command called.</summary>
    public string Method { get; }

    /// <summary>The error code of the reply, e.g. "method_not_found".</summary>
    public string ErrorCode { get; }
}
