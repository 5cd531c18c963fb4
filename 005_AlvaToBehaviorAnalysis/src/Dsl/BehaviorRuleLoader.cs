using System.Text.Json;
using System.Text.Json.Serialization;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Common.Contracts;

namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// <see cref="BehaviorRule"/> 的 JSON reader / writer。統一使用 <c>JsonSerializerOptions</c>：
/// camelCase property naming、enum 字面序列化、註解與 trailing comma 容許（讓 hand-authored rule file 友善）。
/// </summary>
public static class BehaviorRuleLoader
{
    /// <summary>
    /// Options are built once and shared; JsonSerializerOptions caches metadata per instance, so
    /// rebuilding them per call would repeat that cost.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = CreateOptions(false);
    private static readonly JsonSerializerOptions IndentedOptions = CreateOptions(true);

    private static JsonSerializerOptions CreateOptions(bool indented)
    {
        // Comment skipping and trailing commas only relax reading; output never contains either,
        // so written rules still parse under stricter readers.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = indented,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters =
            {
                new JsonStringEnumConverter(),
                new StateSequenceElementConverter(),
            },
        };
    }

    /// <summary>從 JSON 字串讀取 rule；格式不符合 DSL 時丟 <see cref="JsonException"/>。</summary>
    public static BehaviorRule FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // A literal JSON null deserializes to null rather than throwing, so it is turned into a
        // JsonException here.
        return JsonSerializer.Deserialize<BehaviorRule>(json, CompactOptions)
            ?? throw new JsonException("Deserialization produced null BehaviorRule.");
    }

    /// <summary>從 UTF-8 byte sequence reader；用於 TestData 的 <c>ReadOnlySpan&lt;byte&gt;</c> RawJson。</summary>
    public static BehaviorRule FromUtf8Bytes(ReadOnlySpan<byte> utf8Json)
    {
        // A ReadOnlySpan cannot be null, so no argument check is needed; an empty span still
        // throws JsonException.
        return JsonSerializer.Deserialize<BehaviorRule>(utf8Json, CompactOptions)
            ?? throw new JsonException("Deserialization produced null BehaviorRule.");
    }

    /// <summary>將 rule 序列化為字串；<c>indented = true</c> 輸出可讀格式（log / debug 用）。</summary>
    public static string ToJson(BehaviorRule rule, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return JsonSerializer.Serialize(rule, indented ? IndentedOptions : CompactOptions);
    }

    /// <summary>序列化為 UTF-8 bytes（Parquet <c>RawJson</c> 欄位可直接使用，無需 UTF-16 → UTF-8 編碼成本）。</summary>
    public static byte[] ToUtf8Bytes(BehaviorRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return JsonSerializer.SerializeToUtf8Bytes(rule, CompactOptions);
    }
}
