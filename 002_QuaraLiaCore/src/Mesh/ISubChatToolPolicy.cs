using System.Text.Json;

namespace QuaraLia.Core.Mesh;

public interface ISubChatToolPolicy
{
    bool IsToolAllowed(string? toolName, JsonElement input, string? workingDirectory);

    IReadOnlyList<string> CliDisallowedTools { get; }
}
