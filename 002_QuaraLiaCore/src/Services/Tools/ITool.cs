using System.Text.Json;
namespace QuaraLia.Core.Services.Tools;
/// <summary>
/// One entry in the bounded registry. `ParametersSchemaJson`
/// is the model-facing JSON schema fragment for arguments; `ExecuteAsync`
/// receives the already-parsed argument object plus a scoped context.
/// </summary>
public interface ITool
{
    string Name { get; }
    string Description { get; }
    string ParametersSchemaJson { get; }
    /// <summary>
    /// args is already parsed; tools read it against their own ParametersSchemaJson.
    /// </summary>
    Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext context, CancellationToken ct);
}
