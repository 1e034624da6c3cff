/*
 * Lets the executor act with a stored secret by forwarding a secret name, an action and action
 * arguments to the secret dispatcher. The tool never reads the secret itself. It validates the
 * three JSON parameters, awaits the dispatcher and maps the dispatcher's result onto an executor
 * tool result.
 */
using System.Text.Json;
using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor;

/// <summary>
/// Erlaubt dem Executor Aktionen mit gespeicherten Geheimnissen auszuführen,
/// ohne den Geheimnis-Wert selbst zu sehen.
/// Unterstützt ssh.exec, http.get, http.post.
/// </summary>
public sealed class SecretUseTool : IExecutorTool
{
    private readonly SecretUseDispatcher _dispatcher;

    public SecretUseTool(SecretUseDispatcher dispatcher) => _dispatcher = dispatcher;

    public string Name => "secret.use";
    public string Description =>
        "Execute an action using a stored secret without exposing the secret value. Supports ssh.exec, http.get, http.post.";

    public string ParametersSchemaJson =>
        "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\",\"description\":\"Name of the secret in the vault\"},\"action\":{\"type\":\"string\",\"description\":\"Action to perform: ssh.exec, http.get, http.post\"},\"args\":{\"type\":\"object\",\"description\":\"Action-specific arguments (host, cmd, url, body, headerName)\"}},\"required\":[\"name\",\"action\",\"args\"]}";

    public async Task<ExecutorToolResult> ExecuteAsync(
        JsonElement args,
        ExecutorToolScope scope,
        CancellationToken ct)
    {
        // Both name and action must be non-empty strings; a missing property, a non-string value
        // and an empty string all give the same missing-parameter error.
        if (!args.TryGetProperty("name", out var nameEl) ||
            (nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null) is not { Length: > 0 } secretName)
            return ExecutorToolResult.Error("missing required parameter: name");

        if (!args.TryGetProperty("action", out var actionEl) ||
            (actionEl.ValueKind == JsonValueKind.String ? actionEl.GetString() : null) is not { Length: > 0 } action)
            return ExecutorToolResult.Error("missing required parameter: action");

        // default(JsonElement) has ValueKind Undefined, so an absent args property fails the
        // object check below just as a non-object value does.
        var actionArgs = default(JsonElement);
        if (args.TryGetProperty("args", out var actionArgsEl))
            actionArgs = actionArgsEl;

        if (actionArgs.ValueKind != JsonValueKind.Object)
            return ExecutorToolResult.Error("missing required parameter: args (must be an object)");

        var result = await _dispatcher.ExecuteAsync(secretName, action, actionArgs, ct);

        // A denial is checked before the success flag, so a denied call is reported as Denied
        // whatever Success holds. An error without a message falls back to a generic text.
        if (result.DeniedReason is not null)
            return ExecutorToolResult.Denied(result.DeniedReason);

        if (!result.Success)
            return ExecutorToolResult.Error(result.Error ?? "Unknown error");

        return ExecutorToolResult.Ok(result.Output ?? "");
    }
}
