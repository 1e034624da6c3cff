using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Daemon's pending-message fire handler. Applies every schedule fire's prompt to the canonical
/// per-chat pending queue <b>through the single-writer dequeue authority</b>
/// (<see cref="TeamCompletionNotifierService.EnqueuePendingIfAbsent"/>). When that call returns
/// <see langword="false"/>, this handler calls <see cref="ScheduleService.RequeueForRetry"/> instead of
/// <see cref="ScheduleService.CompleteFire"/> — the slot stays due and is retried later, so the
/// message is never lost.
///
/// Delivery target derived server-side:
///   - <see cref="ScheduleTarget.ChatId"/> with a non-empty <see cref="ScheduleEntry.TargetChatId"/>
///     → <see cref="ScheduleEntry.TargetChatId"/>
///   - otherwise → <see cref="ScheduleEntry.CreatedByChatId"/>
/// </summary>
public sealed class DaemonScheduleFireHandler : IScheduleFireHandler
{
    private readonly ScheduleService _svc;
    private readonly TeamCompletionNotifierService _notifier;

    public DaemonScheduleFireHandler(ScheduleService svc, TeamCompletionNotifierService notifier)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
    }

    /// <summary>
    /// All three fire kinds deliver the same way. The target kind only decides which chat id
    /// receives the prompt.
    /// </summary>
    public Task FireSubChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        => Deliver(entry, expectedGeneration, promptOverride);
    public Task FireNewChatAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        => Deliver(entry, expectedGeneration, promptOverride);
    public Task FireChatIdAsync(ScheduleEntry entry, int expectedGeneration, string? promptOverride = null)
        => Deliver(entry, expectedGeneration, promptOverride);

    /// <summary>
    /// Daemon wiring: there is no local session cache to consult, so return null and let the
    /// caller resolve the parent chat and working directory through its own fallback chain.
    /// </summary>
    public Task<(string? ParentChatId, string? Cwd)> ResolveSessionContextAsync(string? createdByChatId)
        => Task.FromResult<(string?, string?)>((null, null));

    private Task Deliver(ScheduleEntry entry, int expectedGeneration, string? promptOverride)
    {
        var targetChatId = entry.Target == ScheduleTarget.ChatId && !string.IsNullOrEmpty(entry.TargetChatId)
            ? entry.TargetChatId
            : entry.CreatedByChatId;

        if (string.IsNullOrEmpty(targetChatId))
        {
            // A recurring entry records a skip and completes with repeated:true so later
            // occurrences still fire. A one-shot entry fails instead.
            if (entry.Mode == ScheduleMode.Recurring)
            {
                _svc.RecordSkip(entry, "No delivery chat id for scheduled message");
                _svc.CompleteFire(entry, expectedGeneration, repeated: true);
            }
            else
            {
                _svc.FailFire(entry, "No delivery chat id for scheduled message", expectedGeneration);
            }
            return Task.CompletedTask;
        }

        // A prompt override, when given, replaces the entry's stored prompt.
        var prompt = promptOverride ?? entry.Prompt;
        // Example: entry "a1" at generation 3 gives "schedule:a1:3".
        var idempotencyKey = $"schedule:{entry.Id}:{expectedGeneration}";
        // The idempotency key ties each enqueue to (entry, generation), so a retried fire at the
        // same generation never produces a duplicate message.
        if (_notifier.EnqueuePendingIfAbsent(targetChatId, prompt, DateTime.UtcNow,
                idempotencyKey, triggersClaudeTurn: true,
                projectPath: entry.WorkingDirectory))
        {
            // The fire completes only after the enqueue has succeeded. A recurring entry is armed
            // again, unless this delivers a script's completion prompt, which ends the schedule.
            _svc.CompleteFire(entry, expectedGeneration, repeated: promptOverride is null);
        }
        else
        {
            // Not enqueued on this host: requeue at the same generation so the slot stays due and
            // the dispatcher retries it later, instead of failing the fire.
            _svc.RequeueForRetry(entry, expectedGeneration,
                "pending-queue write authority not held on this host — deferring delivery to the write owner");
        }

        // All the work is synchronous, so an already-completed task is returned.
        return Task.CompletedTask;
    }
}
