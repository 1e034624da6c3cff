using System.Text.Json;
using QuaraLia.Models;
using QuaraLia.Core.Services.Tools;
namespace QuaraLia.Services.Executor;
/// <summary>
/// One operation the executor agent can run as a
/// tool. Differs from <see cref="ITool"/> in <b>argument typing</b> so the
/// orchestrator can normalise the call into one highlighted line — e.g.
/// <c>search_files "foo" Models/</c> becomes <c>cd "&lt;project&gt;/Models"
/// &amp;&amp; grep -rn '...' .</c> in the button
/// area. <see cref="Name"/> doubles as the <c>toolName</c> accepted by the
/// <c>[TOOLCALL]</c> block and as the grep line's first token.
/// </summary>
public interface IExecutorTool
{
    /// <summary>
    /// Doubles as the toolName in the [TOOLCALL] block and as the first token of the normalised
    /// line, so renaming it affects both.
    /// </summary>
    string Name { get; }
    string Description { get; }
    /// <summary>JSON schema of the typed arguments, passed to the executor model as-is.</summary>
    string ParametersSchemaJson { get; }
    /// <summary>
    /// Receives the already-parsed argument object; the scope bounds what the tool may touch.
    /// </summary>
    Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct);
}
/// <summary>
/// How an argument is validated and where the host allows it to come from.
/// </summary>
public enum ArgType
{
    /// <summary>Treated as opaque input — quoted but never validated.</summary>
    String,
    /// <summary>Validated against the project-root sandbox ("escaping is forbidden").</summary>
    Path,
    /// <summary>Restricted to a per-tool allow-list ("non-allowlisted is forbidden").</summary>
    Package,
}
