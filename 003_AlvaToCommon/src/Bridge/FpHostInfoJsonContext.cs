using System.Text.Json.Serialization;

namespace AlvaTo.Common.Bridge
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AlvaTo.Common.Bridge.FpHostInfo))]
    public partial class FpHostInfoJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
