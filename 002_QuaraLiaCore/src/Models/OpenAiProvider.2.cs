namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Configuration for an OpenAI-compatible chat-completions endpoint (NVIDIA NIM, OpenRouter, etc.).
    /// </summary>
    public class OpenAiProvider
    {
        /// <summary>
        /// Id and Name default to empty strings rather than null, so settings files that omit them
        /// still deserialize to non-null values.
        /// </summary>
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>
        /// Base URL of the OpenAI-compatible API, e.g. <c>https://openrouter.ai/api/v1</c> or
        /// <c>https://integrate.api.nvidia.com/v1</c>.
        /// </summary>
        public string ApiEndpoint { get; set; } = "";

        /// <summary>
        /// Secret name used to resolve the API key at runtime.
        /// Empty for local no-auth endpoints.
        /// </summary>
        public string ApiKeySecretName { get; set; } = "";

        /// <summary>
        /// Default model ID served by this provider, e.g.
        /// <c>deepseek/deepseek-v3.2</c> (OpenRouter) or
        /// <c>deepseek-ai/deepseek-v4-flash</c> (NVIDIA NIM).
        /// </summary>
        public string DefaultModelId { get; set; } = "";

        /// <summary>
        /// Low default temperature favours repeatable replies; MaxTokens defaults to 8192 per
        /// request.
        /// </summary>
        public float Temperature { get; set; } = 0.3f;

        public int MaxTokens { get; set; } = 8192;

        /// <summary>
        /// Disabled providers keep their settings but are turned off without being deleted.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Defaults to false, so an endpoint must be opted in before private-network addresses are
        /// allowed.
        /// </summary>
        public bool AllowPrivateNetwork { get; set; }
    }
}
