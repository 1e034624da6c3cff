/*
 * Exposes a "secret.use" executor tool that checks the shape of its name, action and args
 * parameters, passes them unchanged to SecretUseDispatcher, and turns the dispatcher's result into
 * an ExecutorToolResult. Only the secret's name passes through this class.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

public sealed class SecretUseTool : IExecutorTool
{
    private readonly SecretUseDispatcher _dispatcher;

    public SecretUseTool(SecretUseDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public string Name => "secret.use";
    public string Description =>
        "Execute an action using a stored secret without exposing the secret value. " +
        "Supports ssh.exec, http.get, http.post.";
    public string ParametersSchemaJson => """{"type":"object","properties":{"name":{"type":"string","description":"Name of the secret in the vault"},"action":{"type":"string","description":"Action to perform: ssh.exec, http.get, http.post"},"args":{"type":"object","description":"Action-specific arguments (host, cmd, url, body, headerName)"}},"required":["name","action","args"]}""";

    public async Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        // A missing, non-string or empty name all give the same error; a name made only of
        // whitespace passes.
        if (!args.TryGetProperty("name", out var nameProp) || nameProp.ValueKind != JsonValueKind.String || nameProp.GetString() is not { Length: > 0 } name)
            return ExecutorToolResult.Error("missing required parameter: name");

        if (!args.TryGetProperty("action", out var actionProp) || actionProp.ValueKind != JsonValueKind.String || actionProp.GetString() is not { Length: > 0 } action)
            return ExecutorToolResult.Error("missing required parameter: action");

        if (!args.TryGetProperty("args", out var argsProp) || argsProp.ValueKind != JsonValueKind.Object)
            return ExecutorToolResult.Error("missing required parameter: args (must be an object)");

        // The args object is passed to the dispatcher as is; no check is made here on its fields.
        var result = await _dispatcher.ExecuteAsync(name, action, argsProp, ct);

        // A denial is checked before Success, so a denied result is always reported as Denied,
        // never as Error.
        if (result.DeniedReason != null)
            return ExecutorToolResult.Denied(result.DeniedReason);

        if (!result.Success)
            return ExecutorToolResult.Error(result.Error ?? "Unknown error");

        // A null output becomes an empty string.
        return ExecutorToolResult.Ok(result.Output ?? "");
    }
}
