using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlvaTo.Common.Ipc;

/// <summary>
/// The JSON wire envelope of every pipe message: a kind from <see cref="RpcKind"/>, the method and
/// its parameters.
/// </summary>
public sealed record RpcEnvelope(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] JsonElement Params);

public sealed record RpcCommand<TParams>(string Id, string Method, TParams Params) : RpcMessage(Id, Method)
{
}
