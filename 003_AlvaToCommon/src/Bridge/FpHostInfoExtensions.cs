using System.Text.Json;

namespace AlvaTo.Common.Bridge;

/// <summary>
/// Convenience helpers on <see cref="FpHostInfo"/>. Source-generated via
/// <see cref="FpHostInfoJsonContext"/> so the call sites don't depend on reflection-based
/// <see cref="JsonSerializerOptions"/> overloads.
/// </summary>
public static class FpHostInfoExtensions
{
    /// <summary>
    /// The UTF-8 form feeds ToJsonElement, so both share one serialization path and produce the
    /// same JSON shape.
    /// </summary>
    public static byte[] ToUtf8Bytes(this FpHostInfo info) =>
        JsonSerializer.SerializeToUtf8Bytes(info, FpHostInfoJsonContext.Default.FpHostInfo);

    public static string ToJsonString(this FpHostInfo info) =>
        JsonSerializer.Serialize(info, FpHostInfoJsonContext.Default.FpHostInfo);

    /// <summary>
    /// A JSON payload of the literal null deserializes to null, so it is turned into a
    /// JsonException and callers always get a non-null FpHostInfo. Malformed input throws
    /// JsonException from the serializer itself.
    /// </summary>
    public static FpHostInfo FromUtf8Bytes(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize(json, FpHostInfoJsonContext.Default.FpHostInfo)
           ?? throw new JsonException("FpHostInfo deserialization returned null.");

    /// <summary>
    /// Serializes the payload into a fresh <see cref="JsonElement"/> by round-tripping the UTF-8
    /// bytes through a parse. Returns a clone of the root element so the parsed
    /// <see cref="JsonDocument"/> can safely be disposed (the doc underlies the element's storage;
    /// cloning decouples their lifetimes).
    /// </summary>
    public static JsonElement ToJsonElement(this FpHostInfo info)
    {
        using var doc = JsonDocument.Parse(info.ToUtf8Bytes());
        return doc.RootElement.Clone();
    }
}
