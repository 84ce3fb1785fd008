using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obdania.Licensing;

/// <summary>
/// Interop helpers for the wire types: a tolerant ISO-8601 date converter and the shared
/// <c>JsonSerializerOptions</c>.
/// </summary>
public static class LicensingJson
{
    /// <summary>The shared options: nulls omitted on write, tolerant date parsing.</summary>
    public static readonly JsonSerializerOptions Options = BuildOptions();

    private static JsonSerializerOptions BuildOptions()
    {
        // Converters added here apply to every wire type that uses these options, including nested
        // DateTime fields.
        return new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new TolerantDateTimeConverter() },
        };
    }

    /// <summary>
    /// Invariant-culture ISO-8601 parse; values without an offset are taken as UTC.
    /// Normalised to <see cref="DateTimeKind.Utc"/>.
    /// </summary>
    public static bool TryParse(string raw, out DateTime value)
    {
        // AssumeUniversal means "2024-05-01T10:00:00" is read as 10:00 UTC, not as local time; a
        // value that carries an offset keeps that offset and is then converted to UTC.
        if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.RoundtripKind,
                out var offset))
        {
            // UtcDateTime always has Kind Utc, so callers never receive a Local or Unspecified
            // value.
            value = offset.UtcDateTime;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>ISO-8601 in UTC with a <c>Z</c> suffix.</summary>
    public static string FormatDate(DateTime date) =>
        date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Tolerant <see cref="DateTime"/> converter.</summary>
    public sealed class TolerantDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetString throws InvalidOperationException rather than JsonException on non-string
            // tokens such as numbers, so PerformAsync does not map those to InvalidResponse.
            string? raw = reader.GetString();
            // A JSON null reaches this point as a null string and is rejected, because DateTime
            // cannot be null.
            if (raw is null || !TryParse(raw, out var parsed))
            {
                throw new JsonException("Unparseable ISO-8601 date: " + raw);
            }
            return parsed;
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(FormatDate(value));
        }
    }
}
