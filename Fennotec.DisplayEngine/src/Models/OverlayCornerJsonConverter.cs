using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fennotec.DisplayEngine.Models;

/// <summary>
/// Reads an <see cref="OverlayCorner"/> as its name, and self-heals a stored number or an
/// unknown name to <see cref="OverlayCorner.BottomRight"/>. Writes the name, so a stored
/// value never depends on the enum's ordinals.
/// </summary>
public sealed class OverlayCornerJsonConverter : JsonConverter<OverlayCorner> {
    /// <summary>
    /// This is called for every stored corner; whatever the stored value is, reading it always
    /// yields a defined corner.
    /// </summary>
    public override OverlayCorner Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        if (reader.TokenType == JsonTokenType.String) {
            if (Enum.TryParse<OverlayCorner>(reader.GetString(), ignoreCase: true, out var named)
                && Enum.IsDefined(typeof(OverlayCorner), named)) {
                return named;
            }
        }
        else if (reader.TokenType == JsonTokenType.Number) {
            // A legacy ordinal may no longer name the same corner, so it is not
            // reinterpreted; the default corner is used instead.
            reader.TrySkip();
        }
        return OverlayCorner.BottomRight;
    }

    /// <summary>
    /// Writing the name means a corner written here never lands in the number branch of Read.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, OverlayCorner value, JsonSerializerOptions options) {
        writer.WriteStringValue(value.ToString());
    }
}
