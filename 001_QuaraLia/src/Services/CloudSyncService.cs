namespace QuaraLia.Services;

/// <summary>
/// Cloud chat sync, as the archive's delete path uses it. The desktop's start does not build
/// one yet (TabHostViewModel.CloudSync stays null), so a deletion is recorded locally only.
/// </summary>
public sealed class CloudSyncService
{
    /// <summary>Records a chat deletion and runs the local delete.</summary>
    public Task RecordChatDeletionAsync(string chatId, Action deleteLocal)
    {
        deleteLocal();
        return Task.CompletedTask;
    }
}
