namespace QuaraLia.Services;

/// <summary>
/// Cloud chat sync, as the archive's delete path uses it: a deletion is a tombstone in the chat
/// sync engine's state, which the next reconcile carries to the cloud.
/// </summary>
public sealed class CloudSyncService(QuaraLia.Core.Services.ChatSyncEngine chatSync)
{
    /// <summary>Runs the local delete and records the chat's deletion.</summary>
    public Task RecordChatDeletionAsync(string chatId, Action deleteLocal)
    {
        deleteLocal();
        chatSync.RecordLocalDeletion(chatId);
        return Task.CompletedTask;
    }
}
