using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>A chat this user shares with someone, with the action that revokes the share.</summary>
public sealed class OutgoingShareRow
{
    public OutgoingShareRow(ShareGrant grant, Func<int, Task> revoke)
    {
        Grant = grant;
        RevokeCommand = new AsyncRelayCommand(() => revoke(grant.Id));
    }

    public ShareGrant Grant { get; }
    public AsyncRelayCommand RevokeCommand { get; }
}
