namespace QuaraLia.ViewModels;

public partial class ChatSessionViewModel
{
    /// <summary>
    /// Preamble sections handed to the OpenAI system prompt (OpenAiSystemPromptBuilder.Build's
    /// section arguments). A value type, so a filtered copy leaves the Manager's sections intact.
    /// </summary>
    public record struct OpenAiPreambleSections(
        string? ProjectRegistrySection,
        string? SecretVaultSection,
        string? ProcessCharterSection,
        string? ClaudeMdGlobal);
}
