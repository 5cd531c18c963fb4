using System.Text.Json;

namespace AlvaTo.Common.Ipc;

/// <summary>
/// Builds, reads and writes <see cref="RpcEnvelope"/> in its UTF-8 JSON wire form.
/// </summary>
public static class RpcEnvelopeExtensions
{
    /// <summary>Camel-case names for parameters, shared by both ends of the pipe.</summary>
    public static JsonSerializerOptions CamelCaseOptions { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Creates an envelope of kind <paramref name="type"/> whose parameters are
    /// <paramref name="payload"/> serialized to JSON.
    /// </summary>
    public static RpcEnvelope WithParams<T>(
        this string id,
        string type,
        string method,
        T payload,
        JsonSerializerOptions? options = null)
    {
        var element = JsonSerializer.SerializeToElement(payload, options ?? CamelCaseOptions);
        return new RpcEnvelope(id, type, method, element);
    }

    /// <summary>Reads one envelope; throws <see cref="JsonException"/> when the bytes are not one.</summary>
    public static RpcEnvelope FromUtf8Bytes(this ReadOnlySpan<byte> utf8Json)
    {
        var envelope = JsonSerializer.Deserialize<RpcEnvelope>(utf8Json);
        if (envelope is null || envelope.Id is null || envelope.Kind is null || envelope.Method is null)
        {
            throw new JsonException("Frame is not an RPC envelope.");
        }

        return envelope;
    }

    /// <summary>Writes the envelope as UTF-8 JSON.</summary>
    public static byte[] ToUtf8Bytes(this RpcEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return JsonSerializer.SerializeToUtf8Bytes(envelope);
    }

    /// <summary>Reads the parameters as <typeparamref name="T"/>; null when they are absent or JSON null.</summary>
    public static T? UnpackParams<T>(this RpcEnvelope envelope, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return envelope.Params.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? default
            : envelope.Params.Deserialize<T>(options);
    }
}
