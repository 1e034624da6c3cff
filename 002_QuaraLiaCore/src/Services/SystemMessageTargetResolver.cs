using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Resolves WHERE a deferred system message (a periodic reminder, a scheduled
/// nudge) is delivered and persisted. A message resolves to the originating
/// chat when one is known.
///
/// Precedence: (1) the creator chat, when one is recorded AND still exists;
/// else (2) the given project's general chat; else (3) the current project's
/// general chat; else (4) the global general chat.
/// </summary>
public sealed class SystemMessageTargetResolver
{
    private readonly GeneralChatService _generalChat;
    private readonly Func<string, bool> _chatExists;
    private readonly Func<string?> _currentProjectPath;

    public SystemMessageTargetResolver(
        GeneralChatService generalChat,
        Func<string, bool>? chatExists = null,
        Func<string?>? currentProjectPath = null)
    {
        ArgumentNullException.ThrowIfNull(generalChat);
        _generalChat = generalChat;
        // Without a chatExists delegate, the creator chat is never chosen and resolution always
        // starts at the general chats.
        _chatExists = chatExists ?? (_ => false);
        _currentProjectPath = currentProjectPath ?? (() => null);
    }

    public TargetResolution Resolve(string? createdByChatId = null, string? projectPath = null)
    {
        TargetResolution result;

        // Existence is checked so a message whose creator chat was deleted is rerouted rather than
        // lost; an empty creator id skips this step.
        if (!string.IsNullOrEmpty(createdByChatId) && ChatExistsSafe(createdByChatId))
        {
            result = new TargetResolution(createdByChatId, "author-chat");
        }
        else if (!string.IsNullOrWhiteSpace(projectPath))
        {
            result = new TargetResolution(
                _generalChat.ResolveOrCreateId(projectPath), "project-general");
        }
        else
        {
            var currentProject = CurrentProjectPathSafe();
            result = !string.IsNullOrWhiteSpace(currentProject)
                ? new TargetResolution(_generalChat.ResolveOrCreateId(currentProject), "current-project-general")
                : new TargetResolution(_generalChat.ResolveOrCreateId(null), "global-general");
        }

        CoreDiagnostics.Log("TARGET_RESOLVE",
            $"createdBy={createdByChatId ?? "-"} project={(string.IsNullOrEmpty(projectPath) ? "-" : projectPath)} => chatId={result.ChatId} reason={result.Reason}");
        return result;
    }

    private bool ChatExistsSafe(string chatId)
    {
        // A delegate that throws is treated as "chat does not exist", and resolution falls through
        // to the general chats.
        try { return _chatExists(chatId); }
        catch { return false; }
    }

    private string? CurrentProjectPathSafe()
    {
        // A throwing provider is treated as no current project, which leads to the global general
        // chat.
        try { return _currentProjectPath(); }
        catch { return null; }
    }
}
