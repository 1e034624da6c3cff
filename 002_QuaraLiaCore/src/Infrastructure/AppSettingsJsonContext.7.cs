using QuaraLia.Core.Models;

namespace QuaraLia.Core.Infrastructure
{
    /// <summary>
    /// Source-generated JSON context for AppSettings.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::QuaraLia.Core.Models.AppSettings))]
    internal partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
