using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Scheduled prompts and scripts (schedules.json). A one-second tick fires every due entry: a
/// prompt goes to the fire handler for its target (sub-chat, new chat or a chat id); a script runs
/// its command first and, when its completion condition holds, sends its completion prompt. Each
/// fire carries the entry's generation, so a late completion of a superseded fire is ignored.
/// </summary>
public class ScheduleService : IDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    private const int StdoutPreviewChars = 2000;

    private readonly Lock _lock = new();
    private readonly string _path;
    private readonly Func<DateTime> _clock;
    private readonly Func<ScheduleEntry, DateTime, IReadOnlyList<string>>? _unmetConditions;
    private readonly Dictionary<string, Action> _cancelActions = new(StringComparer.Ordinal);
    private List<ScheduleEntry> _entries;
    private IScheduleFireHandler? _handler;
    private Timer? _timer;

    /// <param name="unmetConditions">The wait conditions (quiet project or chat, limit recovery) an
    /// entry still waits for at a given time; a due entry with any left does not fire yet.</param>
    public ScheduleService(string? pathOverride = null, Func<DateTime>? clock = null,
        Func<ScheduleEntry, DateTime, IReadOnlyList<string>>? unmetConditions = null)
    {
        _path = pathOverride ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "schedules.json");
        _clock = clock ?? (() => DateTime.UtcNow);
        _unmetConditions = unmetConditions;
        _entries = File.Exists(_path)
            ? JsonSerializer.Deserialize<List<ScheduleEntry>>(File.ReadAllText(_path), JsonDefaults.ReadOptions) ?? new()
            : new();
        // A fire that was running when the process ended is due again.
        foreach (var e in _entries.Where(e => e.Status == ScheduleStatus.Running)) e.Status = ScheduleStatus.Scheduled;
    }

    /// <summary>Starts firing due entries through <paramref name="handler"/>.</summary>
    public void Start(IScheduleFireHandler handler)
    {
        _handler = handler;
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private void SaveLocked() =>
        FileHelper.AtomicWrite(_path, JsonSerializer.Serialize(_entries, JsonDefaults.Options));

    private static ScheduleEntry Clone(ScheduleEntry e) =>
        JsonSerializer.Deserialize<ScheduleEntry>(JsonSerializer.Serialize(e, JsonDefaults.Options), JsonDefaults.Options)!;

    private ScheduleEntry FindLocked(string id) =>
        _entries.FirstOrDefault(e => e.Id == id) ?? throw new KeyNotFoundException($"Schedule '{id}' not found");

    /// <summary>One activity row per script schedule whose run is in progress.</summary>
    public IEnumerable<ActivityEntry> GetActiveScriptRuns()
    {
        lock (_lock) return _entries
            .Where(e => e.Kind == ScheduleKind.Script && e.Status == ScheduleStatus.Running)
            .Select(e => new ActivityEntry(ProjectActivityKind.ScheduledRun, e.Alias ?? e.Command ?? e.Id, e.LastFireAt,
                e.CommandWorkingDirectory ?? e.WorkingDirectory ?? string.Empty, e.CreatedByChatId, null, null))
            .ToList();
    }

    /// <summary>Copies of the schedules (only those one chat created, when given), soonest first.</summary>
    public List<ScheduleEntry> List(string? createdByChatId = null)
    {
        lock (_lock) return _entries
            .Where(e => createdByChatId == null || e.CreatedByChatId == createdByChatId)
            .OrderBy(e => e.NextFireAt).Select(Clone).ToList();
    }

    public async Task<ScheduleEntry> CreateAsync(string chatId, string? prompt, ScheduleMode mode,
        int? delaySeconds, int? intervalSeconds, ScheduleTarget target, string? targetChatId,
        bool allowWriteTools, string? notes, ScheduleKind kind = ScheduleKind.Prompt, string? command = null,
        string? commandWorkingDirectory = null, int? commandTimeoutSeconds = null,
        CompletionCondition onCompletionCondition = CompletionCondition.Never, string? stdoutMatchPattern = null,
        string? onCompletionPrompt = null, ScheduleTarget onCompletionTarget = ScheduleTarget.SubChat,
        string? alias = null, string? quietProjectPath = null, int? quietSeconds = null,
        bool waitForLimitRecovery = false, string? quietChatId = null)
    {
        if (mode == ScheduleMode.Recurring && (intervalSeconds is null or < 1))
            throw new ArgumentException("A recurring schedule needs intervalSeconds >= 1");
        if (delaySeconds is < 0) throw new ArgumentException("delaySeconds must be >= 0");
        if (kind == ScheduleKind.Script && string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("A script schedule needs a command");
        if (kind == ScheduleKind.Prompt && string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("prompt is required");
        if (target == ScheduleTarget.ChatId && string.IsNullOrEmpty(targetChatId))
            throw new ArgumentException("target chatId needs a targetChatId");
        if (onCompletionCondition == CompletionCondition.OnStdoutMatch)
            _ = new Regex(stdoutMatchPattern ?? throw new ArgumentException("onStdoutMatch needs a stdoutMatchPattern"));

        var context = _handler != null ? await _handler.ResolveSessionContextAsync(chatId).ConfigureAwait(false) : default;
        var now = _clock();
        var entry = new ScheduleEntry
        {
            CreatedByChatId = chatId, Prompt = prompt ?? "", Mode = mode, DelaySeconds = delaySeconds,
            IntervalSeconds = intervalSeconds, Target = target, TargetChatId = targetChatId,
            WorkingDirectory = context.Cwd, AllowWriteTools = allowWriteTools, Notes = notes, Kind = kind,
            Command = command, CommandWorkingDirectory = commandWorkingDirectory,
            CommandTimeoutSeconds = commandTimeoutSeconds ?? 300, OnCompletionCondition = onCompletionCondition,
            StdoutMatchPattern = stdoutMatchPattern, OnCompletionPrompt = onCompletionPrompt,
            OnCompletionTarget = onCompletionTarget, Alias = alias, QuietProjectPath = quietProjectPath,
            QuietSeconds = quietSeconds, WaitForLimitRecovery = waitForLimitRecovery, QuietChatId = quietChatId,
            CreatedAt = now, Status = ScheduleStatus.Scheduled,
            NextFireAt = now.AddSeconds(delaySeconds ?? intervalSeconds ?? 0),
        };
        lock (_lock)
        {
            if (alias != null && _entries.Any(e => e.Alias == alias && !IsFinished(e.Status)))
                throw new InvalidOperationException($"A schedule with alias '{alias}' already exists");
            _entries.Add(entry);
            SaveLocked();
            return Clone(entry);
        }
    }

    private static bool IsFinished(ScheduleStatus s) =>
        s is ScheduleStatus.Completed or ScheduleStatus.Cancelled or ScheduleStatus.Failed;

    /// <summary>Applies the non-null fields of <paramref name="patch"/>; Enabled disarms or re-arms the entry.</summary>
    public ScheduleEntry Update(string id, SchedulePatch patch)
    {
        lock (_lock)
        {
            var e = FindLocked(id);
            if (IsFinished(e.Status)) throw new InvalidOperationException($"Schedule '{id}' is {e.Status} and cannot be changed");
            if (patch.IntervalSeconds is < 1) throw new ArgumentException("intervalSeconds must be >= 1");
            if (patch.Prompt != null) e.Prompt = patch.Prompt;
            if (patch.Notes != null) e.Notes = patch.Notes;
            if (patch.Alias != null) e.Alias = patch.Alias;
            if (patch.NextFireAtUtc is { } next) e.NextFireAt = next.ToUniversalTime();
            if (patch.IntervalSeconds is { } interval) e.IntervalSeconds = interval;
            if (patch.Target is { } target) e.Target = target;
            if (patch.TargetChatId != null) e.TargetChatId = patch.TargetChatId;
            if (patch.Command != null) e.Command = patch.Command;
            if (patch.CommandWorkingDirectory != null) e.CommandWorkingDirectory = patch.CommandWorkingDirectory;
            if (patch.CommandTimeoutSeconds is { } timeout) e.CommandTimeoutSeconds = timeout;
            if (patch.AllowWriteTools is { } allow) e.AllowWriteTools = allow;
            if (patch.Enabled == false && e.Status == ScheduleStatus.Scheduled) e.Status = ScheduleStatus.Disabled;
            if (patch.Enabled == true && e.Status == ScheduleStatus.Disabled) e.Status = ScheduleStatus.Scheduled;
            SaveLocked();
            return Clone(e);
        }
    }

    /// <summary>Cancels the schedule and stops a fire of it that is still running.</summary>
    public ScheduleEntry Cancel(string id)
    {
        Action? stop;
        ScheduleEntry result;
        lock (_lock)
        {
            var e = FindLocked(id);
            e.Status = ScheduleStatus.Cancelled;
            e.FireGeneration++;
            _cancelActions.Remove(id, out stop);
            SaveLocked();
            result = Clone(e);
        }
        try { stop?.Invoke(); } catch (Exception ex) { CoreDiagnostics.Log("SCHEDULE", $"cancel action of {id} threw: {ex.Message}"); }
        return result;
    }

    /// <summary>What a scheduled entry still waits for, and when it is expected to fire.</summary>
    public ScheduleWaitStatus GetWaitStatus(ScheduleEntry e, DateTime now)
    {
        if (e.Status != ScheduleStatus.Scheduled) return new ScheduleWaitStatus(Array.Empty<string>(), null);
        var waiting = _unmetConditions?.Invoke(e, now) ?? Array.Empty<string>();
        return new ScheduleWaitStatus(waiting, e.NextFireAt > now ? e.NextFireAt : now);
    }

    public void RegisterCancelAction(string id, Action cancel)
    {
        lock (_lock) _cancelActions[id] = cancel;
    }

    public void UnregisterCancelAction(string id)
    {
        lock (_lock) _cancelActions.Remove(id);
    }

    private void Edit(ScheduleEntry entry, int? generation, Action<ScheduleEntry> edit)
    {
        lock (_lock)
        {
            var e = _entries.FirstOrDefault(x => x.Id == entry.Id);
            if (e == null || (generation is { } g && e.FireGeneration != g)) return;
            edit(e);
            SaveLocked();
        }
    }

    /// <summary>Finishes a fire: a repeated (recurring) entry is armed for its next interval, any other completes.</summary>
    public void CompleteFire(ScheduleEntry entry, int expectedGeneration, bool repeated) =>
        Edit(entry, expectedGeneration, e =>
        {
            _cancelActions.Remove(e.Id);
            e.ConsecutiveFailures = 0;
            if (e.Status == ScheduleStatus.Cancelled) return;
            if (repeated && e.Mode == ScheduleMode.Recurring)
            {
                e.Status = ScheduleStatus.Scheduled;
                e.NextFireAt = _clock().AddSeconds(e.IntervalSeconds ?? 60);
            }
            else e.Status = ScheduleStatus.Completed;
        });

    /// <summary>A fire that failed: a recurring entry tries again next interval, a one-shot one fails.</summary>
    public void FailFire(ScheduleEntry entry, string error, int expectedGeneration) =>
        Edit(entry, expectedGeneration, e =>
        {
            _cancelActions.Remove(e.Id);
            e.LastError = error;
            e.ConsecutiveFailures++;
            if (e.Mode == ScheduleMode.Recurring && e.Status != ScheduleStatus.Cancelled)
            {
                e.Status = ScheduleStatus.Scheduled;
                e.NextFireAt = _clock().AddSeconds(e.IntervalSeconds ?? 60);
            }
            else if (e.Status != ScheduleStatus.Cancelled) e.Status = ScheduleStatus.Failed;
        });

    public void RecordSkip(ScheduleEntry entry, string reason) =>
        Edit(entry, null, e => { e.FiresSkipped++; e.LastError = reason; });

    /// <summary>Leaves the fire due again at the same generation, after a short delay.</summary>
    public void RequeueForRetry(ScheduleEntry entry, int expectedGeneration, string reason) =>
        Edit(entry, expectedGeneration, e =>
        {
            e.Status = ScheduleStatus.Scheduled;
            e.NextFireAt = _clock() + RetryDelay;
            e.LastError = reason;
        });

    /// <summary>A running fire now waits on the user: its run clock starts over.</summary>
    public void ResetRunningStart(ScheduleEntry entry) => Edit(entry, null, e => e.LastFireAt = _clock());

    public void RecordEscalationComplete(ScheduleEntry entry) =>
        Edit(entry, null, e => e.LastError = "Escalated to user");

    public void SetBoundChatId(ScheduleEntry entry, string chatId) => Edit(entry, null, e => e.BoundChatId = chatId);

    /// <summary>Fires every due, armed entry whose wait conditions are met.</summary>
    internal void Tick()
    {
        var handler = _handler;
        if (handler == null) return;
        var now = _clock();
        List<(ScheduleEntry Entry, int Generation)> due;
        lock (_lock)
        {
            due = new();
            foreach (var e in _entries.Where(e => e.Status == ScheduleStatus.Scheduled && e.NextFireAt <= now))
            {
                if ((_unmetConditions?.Invoke(e, now) ?? Array.Empty<string>()).Count > 0) continue;
                e.Status = ScheduleStatus.Running;
                e.FireGeneration++;
                e.LastFireAt = now;
                e.FiresTotal++;
                due.Add((Clone(e), e.FireGeneration));
            }
            if (due.Count > 0) SaveLocked();
        }
        foreach (var (entry, generation) in due)
            _ = Task.Run(() => FireAsync(handler, entry, generation));
    }

    private async Task FireAsync(IScheduleFireHandler handler, ScheduleEntry entry, int generation)
    {
        try
        {
            if (entry.Kind != ScheduleKind.Script)
            {
                await Deliver(handler, entry, entry.Target, generation, null).ConfigureAwait(false);
                return;
            }
            var (exitCode, stdout) = await RunScriptAsync(entry).ConfigureAwait(false);
            Edit(entry, generation, e => { e.LastScriptExitCode = exitCode; e.LastStdoutPreview = stdout; });
            var met = entry.OnCompletionCondition switch
            {
                CompletionCondition.Always => true,
                CompletionCondition.OnNonZero => exitCode != 0,
                CompletionCondition.OnStdoutMatch => Regex.IsMatch(stdout, entry.StdoutMatchPattern ?? "$^"),
                _ => false,
            };
            if (met && !string.IsNullOrWhiteSpace(entry.OnCompletionPrompt))
            {
                var prompt = entry.OnCompletionPrompt + "\n\nExit code: " + exitCode + "\nOutput:\n" + stdout;
                await Deliver(handler, entry, entry.OnCompletionTarget, generation, prompt).ConfigureAwait(false);
                return;
            }
            CompleteFire(entry, generation, repeated: !met);
        }
        catch (Exception ex)
        {
            FailFire(entry, ex.Message, generation);
        }
    }

    private static Task Deliver(IScheduleFireHandler handler, ScheduleEntry entry, ScheduleTarget target, int generation, string? prompt) =>
        target switch
        {
            ScheduleTarget.NewChat => handler.FireNewChatAsync(entry, generation, prompt),
            ScheduleTarget.ChatId => handler.FireChatIdAsync(entry, generation, prompt),
            _ => handler.FireSubChatAsync(entry, generation, prompt),
        };

    private static async Task<(int ExitCode, string Stdout)> RunScriptAsync(ScheduleEntry entry)
    {
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", entry.Command! } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", entry.Command! } };
        psi.WorkingDirectory = entry.CommandWorkingDirectory ?? entry.WorkingDirectory ?? "";
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("The script did not start");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, entry.CommandTimeoutSeconds)));
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        _ = process.StandardError.ReadToEndAsync(timeout.Token);
        try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException($"The script ran longer than {entry.CommandTimeoutSeconds}s");
        }
        var text = await stdout.ConfigureAwait(false);
        return (process.ExitCode, text.Length > StdoutPreviewChars ? text[^StdoutPreviewChars..] : text);
    }
}
