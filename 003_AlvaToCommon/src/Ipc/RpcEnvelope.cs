namespace AlvaTo.Common.Ipc;

/// <summary>
/// Id and Method are shared by every message so replies can be matched and dispatched before the
/// parameters are read.
/// </summary>
public abstract record RpcMessage(string Id, string Method);

public sealed record RpcCommand<TParams>(string Id, string Method, TParams Params) : RpcMessage(Id, Method)
{
}
