using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlvaTo.Common.Ipc;

/// <summary>
/// Base class for all RPC messages. Holds the id + method that every message carries.
/// </summary>
public abstract record RpcMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("method")] string Method);
