using System.Text.Json;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

/// <summary>
/// An executor tool that maps to a project command (build, test, lint, format, dep.add...): its
/// string arguments are read from the call, the resolver turns the tool's template into a
/// validated command line, and the process runner runs it in the project folder.
/// </summary>
public abstract class AbstractToolBase : IExecutorTool
{
    private readonly AbstractToolResolver _resolver;
    private readonly AbstractToolProcessRunner _processRunner;

    protected AbstractToolBase(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
    {
        _resolver = resolver;
        _processRunner = processRunner;
    }

    /// <summary>The abstract tool name the resolver's mapping is keyed by.</summary>
    public abstract string ToolName { get; }
    public abstract string Description { get; }
    public abstract string ParametersSchemaJson { get; }

    /// <summary>The arguments the tool takes and how each is validated; none by default.</summary>
    public virtual Dictionary<string, ArgType> ArgDefinitions => new();

    public string Name => ToolName;

    public async Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        var values = new Dictionary<string, string>();
        foreach (var name in ArgDefinitions.Keys)
        {
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var el))
                return ExecutorToolResult.Error($"missing required parameter: {name}");
            if (el.ValueKind != JsonValueKind.String)
                return ExecutorToolResult.Error($"{name} must be a string");
            values[name] = el.GetString() ?? "";
        }

        var resolution = _resolver.Resolve(ToolName, values, scope);
        if (!resolution.Found)
            return ExecutorToolResult.Error(resolution.DenialReason ?? $"No mapping for '{ToolName}'.");
        if (resolution.FileName == null)
            return ExecutorToolResult.Denied(resolution.DenialReason ?? "Arg validation failed.", resolution.IsSecurityEvent);

        var run = await _processRunner.RunAsync(resolution.FileName, resolution.ArgumentList ?? new List<string>(), scope.ProjectRoot, ct);
        if (run.TimedOut)
            return ExecutorToolResult.Error($"{ToolName} timed out.\n{run.Output}");
        return run.ExitCode == 0
            ? ExecutorToolResult.Ok(run.Output)
            : ExecutorToolResult.Error($"{ToolName} exited with code {run.ExitCode}.\n{run.Output}");
    }
}
