namespace QuaraLia.Core.Services;

/// <summary>The guest-link cloud calls the feed services make.</summary>
public interface IGuestFeedGateway
{
    Task<GuestLinkListResult> ListAllAsync(CancellationToken ct = default);
    Task<GuestInboxResult> InboxAsync(int id, long after, CancellationToken ct = default);
    Task<GuestFeedPostResult> PostFeedAsync(int id, HostMessageRequest fields, CancellationToken ct = default);
}
