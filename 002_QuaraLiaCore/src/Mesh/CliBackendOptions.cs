/*
 * Init-only options for creating a CLI chat backend. AppendSystemPrompt defaults to true and every
 * other setting defaults to null.
 */
namespace QuaraLia.Core.Mesh;

/// <summary>Options for creating a CLI chat backend.</summary>
public sealed record CliBackendOptions
{
    public string? WorkingDirectory { get; init; }
    public string? Model { get; init; }
    public string? SystemPrompt { get; init; }
    public bool AppendSystemPrompt { get; init; } = true;
    public IReadOnlyList<string>? DisallowedTools { get; init; }
    /// <summary>
    /// Nullable, so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? DangerouslySkipPermissions { get; init; }
    public string? TeamRole { get; init; }
}
