using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Forward-compatible <typeparamref name="TEnum"/> converter — any value this build does not
/// recognize is read as <c>default(TEnum)</c> rather than letting <see cref="JsonException"/>
/// escape on a record written by a newer build.
/// </summary>
public class TolerantEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Case-insensitive parse of a string token — any value this build does not define or a
    /// non-string token falls back to <c>default(TEnum)</c> rather than throwing.
    /// </summary>
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // IsDefined is required because TryParse also accepts numeric strings: "99" parses to an
        // undefined value and would otherwise pass through.
        if (reader.TokenType == JsonTokenType.String && Enum.TryParse<TEnum>(reader.GetString(), ignoreCase: true, out var value) && Enum.IsDefined(value))
            return value;

        // Advance past whatever non-string token this is so the outer reader stays coherent.
        reader.Skip();
        // default(TEnum) is the zero value, whether or not a member is named for it.
        return default;
    }

    /// <summary>
    /// Names are written camelCase, and Read ignores case, so defined values round-trip. An
    /// undefined value writes its digits, such as "99", which reads back as default.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
