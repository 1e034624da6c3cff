using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The sub-chat tool policy when none is given: the read-only tools are always allowed, the write
/// tools only with write access, everything else is denied. Names match exactly.
/// </summary>
public sealed class DefaultSubChatToolPolicy(bool allowWriteTools) : ISubChatToolPolicy
{
    public bool IsToolAllowed(string? toolName, JsonElement input, string? workingDirectory) =>
        toolName is not null
        && (MeshSubChatSession.ReadOnlyTools.Contains(toolName)
            || (allowWriteTools && MeshSubChatSession.WriteTools.Contains(toolName)));

    public IReadOnlyList<string> CliDisallowedTools { get; } = MeshSubChatSession.CliDisallowedToolsFor(allowWriteTools);
}
