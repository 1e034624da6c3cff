using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Every option set uses camelCase property names. Options and CompactOptions differ only in
/// indentation. ReadOptions also accepts comments and trailing commas. RelayPascalEnumOptions
/// writes enums by their declared names, so those strings differ from the other sets and would
/// change the relay payload if the sets were swapped.
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Default options for persistence and bridge serialization.
    /// CamelCase property naming, indented output, case-insensitive enum matching.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Tolerant options for reading human-edited config.
    /// Allows comments and trailing commas so users can annotate; compact output on write.
    /// </summary>
    public static JsonSerializerOptions ReadOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Compact options where readability is not required.
    /// CamelCase property naming, no indentation, no extra whitespace.
    /// </summary>
    public static JsonSerializerOptions CompactOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Options for the relay contract: PascalCase enums, compact. Kept distinct from
    /// <see cref="CompactOptions"/> so the string form of enums on the relay stays unchanged.
    /// </summary>
    public static JsonSerializerOptions RelayPascalEnumOptions { get; } = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };
}
