namespace QuaraLia.Core.Models {
    /// <summary>
    /// Source-generated JSON context for <see cref="ExpertiseDigest"/>.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::QuaraLia.Core.Models.ExpertiseDigest))]
    internal partial class ExpertiseDigestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext {
    }
}
