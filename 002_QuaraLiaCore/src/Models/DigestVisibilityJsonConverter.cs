using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Writes <see cref="DigestVisibility"/> as its camelCase name and reads any case of the name;
/// a number or an unknown name is a <see cref="JsonException"/>.
/// </summary>
public sealed class DigestVisibilityJsonConverter : JsonConverter<DigestVisibility>
{
    public override DigestVisibility Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        if (text != null && !int.TryParse(text, out _)
            && Enum.TryParse<DigestVisibility>(text.Trim(), ignoreCase: true, out var visibility))
            return visibility;
        throw new JsonException($"Unknown digest visibility: {text ?? reader.TokenType.ToString()}");
    }

    public override void Write(Utf8JsonWriter writer, DigestVisibility value, JsonSerializerOptions options)
        => writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
