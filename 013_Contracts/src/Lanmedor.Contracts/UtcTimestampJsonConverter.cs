using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>Writes every timestamp of the contracts in UTC with the offset spelled
/// <c>+00:00</c> (<c>2026-01-31T08:15:00.123+00:00</c>); reads any ISO 8601 timestamp that
/// carries an offset and brings it to UTC.</summary>
public sealed class UtcTimestampJsonConverter : JsonConverter<DateTimeOffset>
{
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'+00:00'";

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (text is null || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var value) || !HasOffset(text))
        {
            throw new JsonException("A timestamp must be ISO 8601 with an offset.");
        }

        return value.ToUniversalTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UtcDateTime.ToString(Format, CultureInfo.InvariantCulture));

    private static bool HasOffset(string text) =>
        text.EndsWith('Z') || (text.Length > 6 && text[^6] is '+' or '-' && text[^3] == ':');
}
