using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// The bounded set of native tools an agent may call, by name. The agent sends
/// <see cref="BuildDefinitions"/> with each request and dispatches calls through <see cref="TryGet"/>.
/// </summary>
public sealed class ToolRegistry
{
    private readonly Dictionary<string, ITool> _tools = new(StringComparer.Ordinal);

    /// <summary>Adds a tool; a later tool with the same name replaces the earlier one.</summary>
    public void Register(ITool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        _tools[tool.Name] = tool;
    }

    public bool TryGet(string name, out ITool tool) => _tools.TryGetValue(name, out tool!);

    /// <summary>Drops every tool whose name is in <paramref name="names"/>.</summary>
    public void Remove(IEnumerable<string> names)
    {
        foreach (var n in names) _tools.Remove(n);
    }

    public IEnumerable<string> GetRegisteredToolNames() => _tools.Keys.ToList();

    public string? GetToolDescription(string name) => _tools.TryGetValue(name, out var t) ? t.Description : null;

    /// <summary>The OpenAI function-tool definitions of every registered tool, in registration order.</summary>
    public List<OpenAiToolDefinition> BuildDefinitions() => _tools.Values.Select(t => new OpenAiToolDefinition
    {
        Type = "function",
        Function = new OpenAiFunctionSchema
        {
            Name = t.Name,
            Description = t.Description,
            Parameters = JsonSerializer.Deserialize<JsonElement>(t.ParametersSchemaJson),
        },
    }).ToList();
}
