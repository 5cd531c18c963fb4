/*
 * Pulls a non-blank string token from property t of a WebView2 message, which may be a JSON object
 * or a JSON string holding a JSON object. Any other shape, a parse error or a blank token yields
 * null.
 */
using System.Text.Json;

// ============================================================
// PostMessage 消息体解析工具：消息可能是 JSON 对象，也可能是内含 JSON 对象的 JSON 字符串，
// 两种形态统一在此归一后取出 token。
// ============================================================
namespace AlvaTo.Student.UI.Bridge;

public static class SessionPayloadParser
{
    /// <summary>
    /// 从消息体中取出 token（对象属性 <c>t</c> 的字符串值）；消息体为 JSON 字符串时先解出内层 JSON 再取。
    /// 取不到或格式不符时返回 null。
    /// </summary>
    /// <param name="rawEscapedJson">
    /// WebView2 收到的消息字符串：JSON 对象，或内含 JSON 对象的 JSON 字符串。
    /// </param>
    public static string? TryExtractToken(string? rawEscapedJson)
    {
        if (string.IsNullOrWhiteSpace(rawEscapedJson))
        {
            return null;
        }

        string dataJson;
        try
        {
            // The inner text is copied out before the document is disposed, and any parse error
            // returns null instead of throwing.
            using var doc = JsonDocument.Parse(rawEscapedJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                return ExtractFromObject(doc.RootElement);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // A string root counts as a single layer of wrapping. The inner text must parse to an
            // object, so a string wrapped twice yields null.
            dataJson = doc.RootElement.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(dataJson))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            return ExtractFromObject(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ExtractFromObject(JsonElement obj)
    {
        // The property lookup is exact and case-sensitive, so a property named T is not read.
        if (!obj.TryGetProperty("t", out var tTokenProp))
        {
            return null;
        }
        if (tTokenProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var token = tTokenProp.GetString();
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }
}
