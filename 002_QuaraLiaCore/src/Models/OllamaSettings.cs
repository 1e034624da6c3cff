namespace QuaraLia.Core.Models;

/// <summary>Ollama endpoints: the local server and an optional relay.</summary>
public class OllamaSettings
{
    public string? LocalEndpoint { get; set; }
    public string? RelayEndpoint { get; set; }
    public bool UseRelay { get; set; }

    /// <summary>The v4.x role-to-model map; emptied once migrated to cognits.</summary>
    public Dictionary<string, string>? RoleModels { get; set; }
}
