namespace QuaraLia.Core.Services;

/// <summary>
/// Adapter from the concrete cloud client to the small interface the feed
/// services depend on.
/// </summary>
public sealed class GuestLinkCloudClientGateway : IGuestFeedGateway
{
    private readonly GuestLinkCloudClient _client;

    /// <summary>
    /// No null check here; a null client fails only on the first forwarded call.
    /// </summary>
    public GuestLinkCloudClientGateway(GuestLinkCloudClient client)
    {
        _client = client;
    }

    public Task<GuestLinkListResult> ListAllAsync(CancellationToken ct = default)
        => _client.ListAsync(null, ct);

    public Task<GuestInboxResult> InboxAsync(int id, long after, CancellationToken ct = default)
        => _client.InboxAsync(id, after, ct);

    public Task<GuestFeedPostResult> PostFeedAsync(int id, HostMessageRequest fields, CancellationToken ct = default)
        => _client.PostFeedAsync(id, fields, ct);
}
