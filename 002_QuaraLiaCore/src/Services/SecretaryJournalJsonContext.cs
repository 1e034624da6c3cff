namespace QuaraLia.Core.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        WriteIndented = true,
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::QuaraLia.Core.Models.SecretaryFinding>))]
    internal partial class SecretaryJournalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
