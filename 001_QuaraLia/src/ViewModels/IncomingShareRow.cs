using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>A chat someone shares with this user, with the action that opens it here.</summary>
public sealed class IncomingShareRow
{
    public IncomingShareRow(ShareGrant grant, Func<ShareGrant, Task> open, bool canOpen)
    {
        Grant = grant;
        CanOpen = canOpen;
        OpenCommand = new AsyncRelayCommand(() => open(grant), () => canOpen);
    }

    public ShareGrant Grant { get; }
    public bool CanOpen { get; }
    public AsyncRelayCommand OpenCommand { get; }
}
