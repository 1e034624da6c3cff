using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Writes <see cref="DigestItemKind"/> as its camelCase name ("hypothesisConfirmed") and reads
/// any case of the name; a number or an unknown name is a <see cref="JsonException"/>.
/// </summary>
public sealed class DigestItemKindJsonConverter : JsonConverter<DigestItemKind>
{
    public override DigestItemKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (text != null && !int.TryParse(text, out _)
            && Enum.TryParse<DigestItemKind>(text.Trim(), ignoreCase: true, out var kind))
            return kind;
        throw new JsonException($"Unknown digest item kind: {text ?? reader.TokenType.ToString()}");
    }

    public override void Write(Utf8JsonWriter writer, DigestItemKind value, JsonSerializerOptions options)
        => writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
