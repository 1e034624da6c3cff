/*
 * Polls a guest feed gateway for every link and relays each new guest message to a delivery
 * callback. It can also ask an optional answer provider for a reply and post that reply back to
 * the link's feed. Progress for each link is kept as two sequence watermarks, one for delivered
 * and one for answered. The watermarks are loaded from a JSON file at construction and rewritten
 * at the end of any pass that changed them. Start launches the polling loop at most once, and
 * DisposeAsync cancels it and waits for it to finish.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// One link as listed by the gateway. RevokedAt and ExpiresAt decide whether the link is polled,
/// and only Id, ChatId and Title are copied into each GuestQuestion.
/// </summary>
public record GuestLinkInfo(
    int Id,
    string ChatId,
    string Title,
    DateTime? CreatedAt,
    DateTime? ExpiresAt,
    DateTime? RevokedAt,
    int DailyMessageCap,
    int PendingCount,
    bool HostOnline);

public sealed class GuestIntakePump : IAsyncDisposable
{
    private const string LogCategory = "GUEST";
    private readonly IGuestFeedGateway _gateway;
    private readonly Func<DateTime> _clock;
    private readonly Action<GuestQuestion> _deliver;
    private readonly Func<GuestQuestion, CancellationToken, Task<string?>>? _answerProvider;
    private readonly Func<bool>? _isOwnerSignedIn;
    private readonly string _cursorPath;
    /// <summary>
    /// Maps link id to its last delivered and last answered sequence. A link with no entry reads as
    /// (0, 0).
    /// </summary>
    private readonly Dictionary<int, LinkCursor> _cursors;
    /// <summary>
    /// Set on every cursor change and cleared only by a successful Persist, so a failed write is
    /// retried after the next pass that runs.
    /// </summary>
    private bool _cursorsDirty;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    /// <summary>
    /// Used after a pass that found at least one live link. IdleInterval is used otherwise, or when
    /// the owner is signed out.
    /// </summary>
    private static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMinutes(5);

    public GuestIntakePump(
        IGuestFeedGateway gateway, Func<DateTime> clock, Action<GuestQuestion> deliver,
        Func<GuestQuestion, CancellationToken, Task<string?>>? answerProvider = null,
        string? cursorFilePath = null, Func<bool>? isOwnerSignedIn = null)
    {
        _gateway = gateway;
        _clock = clock;
        _deliver = deliver;
        _answerProvider = answerProvider;
        _isOwnerSignedIn = isOwnerSignedIn;
        // A null, empty or whitespace path falls back to the file under AppPaths.StateRoot.
        _cursorPath = string.IsNullOrWhiteSpace(cursorFilePath) ? DefaultCursorPath() : cursorFilePath;
        _cursors = LoadCursors(_cursorPath);
    }

    private static string DefaultCursorPath()
    {
        return Path.Combine(AppPaths.StateRoot, "QuaraLia", "guest-intake-cursor.json");
    }

    /// <summary>
    /// Deterministic per item, so a retried post for link 7, seq 42 carries the same id
    /// "guest-7-42" each time.
    /// </summary>
    internal static string BuildClientMsgId(int linkId, long seq) => $"guest-{linkId}-{seq}";

    public async Task<int> RunPassAsync(CancellationToken ct = default)
    {
        var list = await _gateway.ListAllAsync(ct).ConfigureAwait(false);
        // A failed listing leaves all cursors untouched and returns 0, so the loop waits the idle
        // interval.
        if (!list.Ok)
        {
            CoreDiagnostics.Log(LogCategory, "list-all not ok (" + Classify(list.StatusCode) + ")");
            return 0;
        }

        var now = _clock();
        var liveLinks = list.Links.Where(l => IsLive(l, now)).ToList();

        // Expired but unrevoked links stay in this set, so their cursors survive expiry. Only
        // revoked or unlisted ids are pruned.
        var keptIds = new HashSet<int>(list.Links.Where(l => l.RevokedAt == null).Select(l => l.Id));
        foreach (var staleId in _cursors.Keys.Where(id => !keptIds.Contains(id)).ToList())
        {
            _cursors.Remove(staleId);
            _cursorsDirty = true;
        }

        try
        {
            foreach (var link in liveLinks)
            {
                // Checked between links so a cancelled pass stops before starting another inbox
                // read.
                ct.ThrowIfCancellationRequested();
                try
                {
                    await ProcessLinkAsync(link, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw; // cancellation must reach the loop, which must stop
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory, $"link {link.Id} pass error: {ex.GetType().Name}");
                    // inbox failure ⇒ neither advanced ⇒ re-read next pass
                }
            }
        }
        finally
        {
            // Runs even when cancellation or an error ends the pass, so progress made on earlier
            // links is still saved.
            if (_cursorsDirty)
                Persist();
        }
        // Counts live links, not messages, so any live link keeps the loop on the active interval.
        return liveLinks.Count;
    }

    private async Task ProcessLinkAsync(GuestLinkInfo link, CancellationToken ct)
    {
        // The record-struct default gives (0, 0) for a new link, so its whole inbox is read.
        var cursor = _cursors.TryGetValue(link.Id, out var existing) ? existing : default;
        // Read from the lower of the two watermarks so neither delivery nor answering skips a message.
        var after = Math.Min(cursor.Delivered, cursor.Answered);
        // Example: with Delivered 10 and Answered 7, items after 7 are read. Items 8 to 10 skip
        // delivery but are still offered for answering.
        var inbox = await _gateway.InboxAsync(link.Id, after, ct).ConfigureAwait(false);
        if (!inbox.Ok)
        {
            // 404/410 means the link is gone for good. Anything else is
            // transient and the cursor stays so the next pass re-reads.
            var gone = IsGone(inbox.StatusCode);
            CoreDiagnostics.Log(LogCategory, $"inbox not ok for link {link.Id} ({(gone ? "gone" : "transient")})");
            if (gone && _cursors.Remove(link.Id))
                _cursorsDirty = true;
            return;
        }

        // Ascending order keeps both watermarks monotonic, even if the gateway returns items
        // unsorted or includes older ones.
        foreach (var item in inbox.Items.Where(i => i.Seq > after).OrderBy(i => i.Seq))
        {
            ct.ThrowIfCancellationRequested();
            var m = new GuestQuestion(link.Id, link.ChatId, link.Title, item.Seq, item.GuestName, item.Text, item.CreatedAt);
            // Delivery is recorded before answering, so a post that fails later does not make this
            // item be delivered again on the retry.
            if (item.Seq > cursor.Delivered)
            {
                _deliver(m);
                cursor = cursor with { Delivered = item.Seq };
                _cursors[link.Id] = cursor;
                _cursorsDirty = true;
            }

            if (item.Seq <= cursor.Answered) continue;

            // With no provider, or a null reply, nothing is posted, yet the item still counts as
            // answered below.
            var body = _answerProvider == null ? null : await _answerProvider(m, ct).ConfigureAwait(false);
            if (body != null)
            {
                var request = new HostMessageRequest(GuestAuthor.Assistant, body, BuildClientMsgId(link.Id, item.Seq), item.Seq, null);
                var post = await _gateway.PostFeedAsync(link.Id, request, ct).ConfigureAwait(false);
                if (!post.Ok)
                {
                    // Leave the cursor so the next pass retries.
                    CoreDiagnostics.Log(LogCategory, $"post not ok for link {link.Id} seq {item.Seq} ({(IsGone(post.StatusCode) ? "gone" : "transient")})");
                    // Stops the remaining items for this link too, so Answered never passes an
                    // unposted reply. Delivered may run ahead of it until the next pass.
                    break;
                }
            }
            // Reached for posted replies and for items with no reply.
            cursor = cursor with { Answered = item.Seq };
            _cursors[link.Id] = cursor;
            _cursorsDirty = true;
        }
    }

    private static bool IsLive(GuestLinkInfo link, DateTime now)
        => link.RevokedAt == null && (link.ExpiresAt == null || link.ExpiresAt > now);

    private static bool IsGone(int? statusCode) => statusCode is 404 or 410;

    private static string Classify(int? statusCode) => IsGone(statusCode) ? "gone" : "transient";

    /// <summary>
    /// Value type, so the copy taken in ProcessLinkAsync changes only when written back to
    /// _cursors.
    /// </summary>
    private readonly record struct LinkCursor(long Delivered, long Answered);

    private static Dictionary<int, LinkCursor> LoadCursors(string path)
    {
        var result = new Dictionary<int, LinkCursor>();
        try
        {
            if (!File.Exists(path)) return result;
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return result;

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Keys that are not integers are ignored.
                if (!int.TryParse(prop.Name, out var linkId)) continue;

                // v2 shape: [Delivered, Answered] — JSON has no tuples, so a two-element array.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    var elements = prop.Value.EnumerateArray().ToList();
                    // Arrays of any other length, or with non-integer elements, are skipped like
                    // other malformed entries.
                    if (elements.Count != 2) continue;
                    if (elements[0].ValueKind != JsonValueKind.Number || !elements[0].TryGetInt64(out var d)) continue;
                    if (elements[1].ValueKind != JsonValueKind.Number || !elements[1].TryGetInt64(out var a)) continue;
                    result[linkId] = new LinkCursor(d, a);
                    continue;
                }

                // v1 shape: a bare number — Delivered = Answered = that number.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt64(out var seq))
                    result[linkId] = new LinkCursor(seq, seq);
            }
            // Any other value kind (string, object, boolean, null) is skipped — one malformed entry must not nuke the rest.
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "cursor load failed: " + ex.GetType().Name);
            // Any exception, such as unparseable JSON, discards even the entries already read, so
            // every link restarts from (0, 0).
            result.Clear();
        }
        return result;
    }

    private void Persist()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('{');
            var first = true;
            // Sorted keys give stable output. The array shape is always written, for example
            // {"3":[12,9]}, so a file loaded in the bare-number shape is rewritten in the array
            // shape.
            foreach (var kv in _cursors.OrderBy(k => k.Key))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(kv.Key).Append("\":[").Append(kv.Value.Delivered).Append(',').Append(kv.Value.Answered).Append(']');
            }
            sb.Append('}');
            // On failure the dirty flag stays set, so the next pass that finds a live link tries
            // again.
            FileHelper.AtomicWrite(_cursorPath, sb.ToString());
            _cursorsDirty = false;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, "cursor persist failed: " + ex.GetType().Name);
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var delay = IdleInterval;
            try
            {
                // Relays nothing while the owner is logged out.
                if (_isOwnerSignedIn == null || _isOwnerSignedIn())
                {
                    // The pass's live-link count picks the next delay. Any other exception keeps
                    // the idle delay.
                    var count = await RunPassAsync(ct).ConfigureAwait(false);
                    delay = count > 0 ? ActiveInterval : IdleInterval;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from inside a pass ends the loop rather than being logged as an
                // error.
                break;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogCategory, "pump loop error: " + ex.GetType().Name);
            }

            try
            {
                // Waiting on the same token lets disposal interrupt a five-minute idle wait at
                // once.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Start()
    {
        // A second call has no effect, and because _loopTask is never cleared, the loop cannot be
        // started again after disposal.
        if (_loopTask != null) return;
        _loopCts = new CancellationTokenSource();
        _loopTask = RunAsync(_loopCts.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the awaited loop exits promptly from its pass or its delay.
        _loopCts?.Cancel();
        if (_loopTask != null)
        {
            try
            {
                await _loopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // expected when cancelled
            }
        }
        // Disposed only after the loop has finished, so the token is not used after its source is
        // gone.
        _loopCts?.Dispose();
    }
}
