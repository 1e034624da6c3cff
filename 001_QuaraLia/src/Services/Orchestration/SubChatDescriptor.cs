namespace QuaraLia.Services.Orchestration;

/// <summary>
/// A read-only snapshot of one in-flight sub-chat, as the
/// <see cref="OrchestrationHubService"/> exposes it to the Control Tower UI. It carries only the
/// fields the UI surfaces (id, kind, title, project, status), not the source's full model, so the
/// UI never depends on a source-specific class.
/// </summary>
public sealed record SubChatDescriptor(
    string Id,
    string Kind,
    string Title,
    string Project,
    string Status);
