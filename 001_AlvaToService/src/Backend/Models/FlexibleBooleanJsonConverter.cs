/*
 * Reads loosely typed JSON flags into a bool and writes them back as a real JSON boolean, so a
 * value read from "1" is written out as true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Backend.Models;

internal sealed class FlexibleBooleanJsonConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // For example, true gives true, 1 gives true, 2 gives false, and "TRUE" gives true. A
        // number that does not fit in Int32, such as 1.5, falls to the default case and gives
        // false, as do null, objects and arrays.
        return reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.Number when reader.TryGetInt32(out var numeric) => numeric == 1,
            JsonTokenType.String => ParseStringFlag(reader.GetString()),
            _ => false
        };
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        writer.WriteBooleanValue(value);
    }

    private static bool ParseStringFlag(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text))
            return false;

        if (bool.TryParse(text, out var parsedBool))
            return parsedBool;

        // Text is trimmed first, so " 1 " gives true. Any other non-boolean text gives false.
        return int.TryParse(text, out var numeric) && numeric == 1;
    }
}
