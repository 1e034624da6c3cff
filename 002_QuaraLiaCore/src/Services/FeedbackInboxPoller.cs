/*
 * Checks the signed-in user's feedback reports for ones that have shipped and queues a
 * notification for each new one. Start and an hourly timer both launch a poll on the thread pool,
 * and an interlocked flag drops any poll that would overlap a running one. PollAsync itself
 * returns early unless 24 hours have passed since the last recorded poll. Progress lives in the
 * shared settings object as a last-poll time and a cursor watermark, both saved through the UI
 * dispatcher when one is available.
 */
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed class FeedbackInboxPoller : IDisposable
{
    private const string LogCategory = "FEEDBACK";

    /// <summary>
    /// Minimum gap between actual fetches; most hourly ticks return at the time check.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromHours(24.0);

    internal static readonly TimeSpan TickInterval = TimeSpan.FromHours(1.0);

    private readonly FeedbackReportService _feedback;

    private readonly TeamCompletionNotifierService _notifier;

    private readonly SettingsService _settingsService;

    private readonly AppSettings _settings;

    private readonly IUiDispatcher? _ui;

    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// Null when no factory is given; polls then happen only through Start or direct PollAsync
    /// calls.
    /// </summary>
    private readonly IPeriodicTimer? _timer;

    /// <summary>
    /// 1 while a guarded poll runs, 0 otherwise; changed only with Interlocked.
    /// </summary>
    private int _polling;

    private bool _disposed;

    /// <summary>
    /// Task of the most recently launched poll, so callers can await it; a poll skipped by the
    /// guard completes at once.
    /// </summary>
    internal Task LastPoll { get; private set; } = Task.CompletedTask;

    public FeedbackInboxPoller(FeedbackReportService feedback, TeamCompletionNotifierService notifier, SettingsService settingsService, AppSettings settings, IUiDispatcher? ui = null, Func<DateTime>? utcNow = null, IPeriodicTimerFactory? timerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(feedback, "feedback");
        ArgumentNullException.ThrowIfNull(notifier, "notifier");
        ArgumentNullException.ThrowIfNull(settingsService, "settingsService");
        ArgumentNullException.ThrowIfNull(settings, "settings");
        _feedback = feedback;
        _notifier = notifier;
        _settingsService = settingsService;
        _settings = settings;
        _ui = ui;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        if (timerFactory != null)
        {
            _timer = timerFactory.Create(TickInterval);
            _timer.Tick += OnTick;
        }
    }

    public void Start()
    {
        if (!_disposed)
        {
            _timer?.Start();
            // Polls immediately rather than waiting for the first tick; Start after Dispose does
            // nothing.
            LastPoll = Task.Run(() => RunGuardedAsync(default(CancellationToken)));
        }
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    /// <summary>
    /// Unsubscribes and stops the timer but neither cancels nor awaits a poll already running.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            if (_timer != null)
            {
                _timer.Tick -= OnTick;
                _timer.Stop();
            }
        }
    }

    private void OnTick()
    {
        if (!_disposed)
        {
            LastPoll = Task.Run(() => RunGuardedAsync(default(CancellationToken)));
        }
    }

    private async Task RunGuardedAsync(CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _polling, 1, 0) == 0)
        {
            try
            {
                await PollAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }
    }

    public async Task PollAsync(CancellationToken ct = default)
    {
        DateTime now;
        string newestCursor;
        try
        {
            now = _utcNow();
            DateTime? last = _settings.LastFeedbackPollUtc;
            // The gate applies only when the clock has not gone backwards; if now is earlier than
            // the saved time, the poll proceeds. Example: with last at 08:00, a poll at 20:00 the
            // same day returns, and one at 08:00 the next day runs.
            if (last.HasValue && now >= last.GetValueOrDefault() && now - last.GetValueOrDefault() < PollInterval)
            {
                return;
            }
            // The sign-in check comes before the timestamp is saved, so being signed out does not
            // use up the 24-hour window.
            if (!await _feedback.IsSignedInAsync(ct).ConfigureAwait(continueOnCapturedContext: false))
            {
                return;
            }
            // The timestamp is saved before fetching, so a fetch that throws still waits a full
            // interval before the next try.
            await PersistAsync(delegate
            {
                _settings.LastFeedbackPollUtc = now;
                _settingsService.Save(_settings);
            }).ConfigureAwait(continueOnCapturedContext: false);
            IReadOnlyList<FeedbackMyReport> reports = await _feedback.GetMyReportsAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            if (reports.Count == 0)
            {
                return;
            }
            string watermark = _settings.FeedbackUpdatesCursor;
            newestCursor = watermark;
            bool any = false;
            // Only shipped reports with a cursor above the stored watermark notify. Example: with
            // watermark "b" and cursors "a", "d", "c", notifications go out for d and c and the
            // watermark moves to "d".
            foreach (FeedbackMyReport report in reports)
            {
                if (!IsShipped(report) || string.IsNullOrEmpty(report.Cursor) || !IsBeyond(report.Cursor, watermark))
                {
                    continue;
                }
                string reportTitle = (string.IsNullOrWhiteSpace(report.Title) ? "(untitled)" : report.Title);
                string releaseVersion = (string.IsNullOrWhiteSpace(report.ShippedInVersion) ? "a new release" : report.ShippedInVersion);
                _notifier.EnqueueUnaddressed("Your report '" + reportTitle + "' shipped in " + releaseVersion, now, report.Id);
                any = true;
                if (IsBeyond(report.Cursor, newestCursor))
                {
                    newestCursor = report.Cursor;
                }
            }
            // Saved only when something was notified and the cursor changed, after every
            // notification has been queued.
            if (any && !string.Equals(newestCursor, _settings.FeedbackUpdatesCursor, StringComparison.Ordinal))
            {
                await PersistAsync(delegate
                {
                    _settings.FeedbackUpdatesCursor = newestCursor;
                    _settingsService.Save(_settings);
                }).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (Exception ex)
        {
            // Every failure, settings saves included, is logged by exception type name only. A
            // failure before the cursor save leaves the watermark unchanged.
            CoreDiagnostics.Log("FEEDBACK", "FeedbackInboxPoller error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Runs the settings change on the UI dispatcher when one is available, otherwise inline on the
    /// current thread.
    /// </summary>
    private async Task PersistAsync(Action persist)
    {
        IUiDispatcher? ui = _ui;
        if (ui != null && ui.IsAvailable)
        {
            await ui.InvokeAsync(persist).ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            persist();
        }
    }

    /// <summary>
    /// A report counts as shipped if it names a version, or if its status is "resolved" or
    /// "shipped" in any letter case.
    /// </summary>
    private static bool IsShipped(FeedbackMyReport r)
    {
        return !string.IsNullOrWhiteSpace(r.ShippedInVersion) || string.Equals(r.Status, "resolved", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Status, "shipped", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses ordinal string comparison; an empty watermark makes any non-empty cursor count as
    /// beyond.
    /// </summary>
    private static bool IsBeyond(string cursor, string watermark)
    {
        return !string.IsNullOrEmpty(cursor) && (string.IsNullOrEmpty(watermark) || string.CompareOrdinal(cursor, watermark) > 0);
    }
}
