using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanmedor.Api.Wire;

/// <summary>
/// Reads a date that may be malformed: anything but a parseable date string is read as no date,
/// so one bad field does not cost the whole page.
/// </summary>
public sealed class LenientDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string without an offset is read as UTC, not local time.
        if (reader.TokenType == JsonTokenType.String
            && DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var value))
        {
            return value;
        }

        // Skip consumes the whole value, nested objects and arrays included, so reading resumes at
        // the next property.
        reader.Skip();
        return null;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is { } date)
        {
            writer.WriteStringValue(date);
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
