/*
 * Builds a new ToolRegistry and registers one fresh instance of each of eight tools, including
 * Edit, Glob and Bash, then returns it.
 */
namespace QuaraLia.Core.Services.Tools;

public static class DefaultToolset
{
    /// <summary>
    /// Each call creates a separate registry and new tool objects.
    /// </summary>
    public static ToolRegistry Create()
    {
        var registry = new ToolRegistry();
        registry.Register(new ReadTool());
        registry.Register(new WriteTool());
        registry.Register(new EditTool());
        registry.Register(new GlobTool());
        registry.Register(new GrepTool());
        registry.Register(new BashTool());
        registry.Register(new WebFetchTool());
        registry.Register(new WebSearchTool());
        return registry;
    }
}
