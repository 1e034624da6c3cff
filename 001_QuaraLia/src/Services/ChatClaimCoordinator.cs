using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Drives the single-writer claim. Held by <b>one</b> resumed
/// <c>ChatSessionViewModel</c> while that chat is open; it acquires on resume and
/// renews on a cadence, publishing each result so the chat card reflects it. Never a
/// send gate — on any shortfall it publishes a degraded local stub and the chat keeps
/// saving (doctrine: a saved message is a safe outcome).
/// </summary>
internal sealed class ChatClaimCoordinator
{
    private readonly ChatClaimClient _client;
    private readonly Action<ChatClaimStatus> _publish;
    private readonly Action<Action>? _marshal;

    /// <summary>The chat this instance currently holds, or null. Lets a renew fall back
    /// to acquire if the claim was lost (expired/overridden) without a local claim.</summary>
    private string? _acquiredFor;

    public ChatClaimCoordinator(
        ChatClaimClient client,
        Action<ChatClaimStatus> publish,
        Action<Action>? marshal = null)
    {
        _client = client;
        _publish = publish;
        _marshal = marshal;
    }

    /// <summary>The chat became the one being worked in: claim it.</summary>
    public async Task AcquireAsync(string chatId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(chatId)) return;
        var status = await _client.AcquireAsync(chatId, ct).ConfigureAwait(false);
        MarkHeld(chatId, status);
        Publish(status);
    }

    /// <summary>Periodic heartbeat: renew while held; if the claim was lost (another
    /// client took over, or it expired), re-acquire rather than assuming we still hold
    /// it. Falls back to a published stub while degraded.</summary>
    public async Task RenewAsync(string chatId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(chatId)) return;
        // Any mismatch, whether never acquired, lost, or a different chat, goes through acquire
        // instead of renew. MarkHeld clears the field on a degraded or foreign status, so the next
        // heartbeat re-claims.
        if (_acquiredFor != chatId)
        {
            await AcquireAsync(chatId, ct).ConfigureAwait(false);
            return;
        }
        // The renew result is not used; the published status comes from the separate status read
        // below.
        await _client.RenewAsync(chatId, ct).ConfigureAwait(false);
        // Always reconcile against the server's truth, not a locally assumed claim.
        var status = await _client.GetStatusAsync(chatId, ct).ConfigureAwait(false);
        MarkHeld(chatId, status);
        Publish(status);
    }

    /// <summary>Explicit "take over working in this chat" — breaks a live foreign claim.</summary>
    public async Task TakeoverAsync(string chatId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(chatId)) return;
        await _client.TakeoverAsync(chatId, ct).ConfigureAwait(false);
        var status = await _client.GetStatusAsync(chatId, ct).ConfigureAwait(false);
        MarkHeld(chatId, status);
        Publish(status);
    }

    /// <summary>Closing/switching away from the chat: release so a busy colleague
    /// auto-claims on their next resume. No-op release while degraded is harmless.</summary>
    public Task ReleaseAsync(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return Task.CompletedTask;
        // Cleared before the release call, so a later renew re-acquires even if the release fails.
        if (_acquiredFor == chatId) _acquiredFor = null;
        return _client.ReleaseAsync(chatId);
    }

    /// <summary>
    /// Only a non-degraded claim held by this client counts as held; every other status clears it.
    /// </summary>
    private void MarkHeld(string chatId, ChatClaimStatus status)
        => _acquiredFor = status is { Degraded: false, HeldByMe: true } ? chatId : null;

    private void Publish(ChatClaimStatus status)
    {
        // With no marshaller, publish runs on whatever thread the awaited client call resumed on,
        // because the awaits use ConfigureAwait(false).
        if (_marshal is null) { _publish(status); return; }
        _marshal(() => _publish(status));
    }
}
