using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// One instance per process. Each phase write replaces the whole file with a full snapshot rather
/// than appending.
/// </summary>
public class StartupOutcomeMarker
{
    internal const int MaxErrorLength = 4096;

    private readonly string _filePath;
    private readonly string _version;
    private readonly int _pid;
    private readonly DateTime _startedUtc;
    private readonly DateTime _processStartUtc;

    // DATA-B2A ladder-progress capture. These were previously local in Program.Main and lost
    // whenever the process exited via a startup fast-exit path (single-instance exit, post-
    // single-instance bootstrap, crash-guard rollback exec, mode-router exit codes) which all
    // call Environment.Exit directly. Reads here happen on the same thread that writes later
    // (Remote.Start before Exit), so no interlocked access is needed.
    private volatile bool _reachedRunning;
    private volatile bool _startupCompleted;
    /// <summary>
    /// Filled once, on the first write, from the file the prior launch left. Later writes reuse
    /// these values, so the prior launch's outcome survives this launch's own overwrites.
    /// </summary>
    private bool _previousCaptured;
    private string? _previousPhase;
    private bool _previousReachedRunning;
    private bool _previousStartupCompleted;
    private readonly object _previousLock = new object();

    public StartupOutcomeMarker(string filePath, string version, int pid, DateTime? processStartUtc = null)
    {
        // Blank falls back to the same default path the reader uses.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _version = version ?? "";
        _pid = pid;
        // Fixed at construction and repeated by every write; only PhaseEnteredUtc advances per
        // phase.
        _startedUtc = DateTime.UtcNow;
        // If the process start time cannot be read, the construction time is used instead.
        _processStartUtc = processStartUtc ?? ResolveProcessStartUtc(_startedUtc);
    }

    public static string DefaultFilePath
        => Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "startup-state.json");

    /// <summary>
    /// True once MarkRunning() has been called in this process. Observed by the DATA-B2C
    /// fast-exit ladder-progress write so an Exit-path marker captures the true ladder position
    /// instead of the optimistic startupMarker field init of `true`.
    /// </summary>
    public bool ReachedRunning => _reachedRunning;

    /// <summary>
    /// True once the remote poller, chat tabs, restore, and live process-liveness probes
    /// exist. Set by RemoteService.StartAsync's entry continuation.
    /// </summary>
    public bool StartupCompleted => _startupCompleted;

    public void NotifyStartupCompleted() => _startupCompleted = true;

    public bool MarkStarting() => Write("starting", null);

    /// <summary>
    /// DATA-8D — explicitly blocked awaiting continuation/friend, not hung: the watchdog must
    /// never kill this, and it's NOT Failed (nothing's broken in the build; it's waiting
    /// on a legitimate user-gated backoff).
    /// </summary>
    public bool MarkWaitingForUser() => Write("waiting-for-user", null);

    public bool MarkRunning()
    {
        // Set before the write so the "running" record itself carries ReachedRunning true. A
        // failed write still leaves the flag set.
        _reachedRunning = true;
        return Write("running", null);
    }

    public bool MarkExited() => Write("exited", null);

    public bool MarkFailed(string? error) => Write("failed", error);

    /// <summary>
    /// Never throws. Any serialization or I/O failure returns false, so startup can go on without a
    /// marker.
    /// </summary>
    private bool Write(string phase, string? error)
    {
        try
        {
            // Must run before AtomicWrite. The first call has to read the prior launch's file
            // before it is replaced.
            var previous = CapturePrevious();
            var record = new StartupStateRecord
            {
                Version = _version,
                Pid = _pid,
                StartedUtc = _startedUtc,
                ProcessStartUtc = _processStartUtc,
                PhaseEnteredUtc = DateTime.UtcNow,
                Phase = phase,
                ReachedRunning = _reachedRunning,
                StartupCompleted = _startupCompleted,
                Error = Truncate(error),
                PreviousPhase = previous.PreviousPhase,
                PreviousReachedRunning = previous.PreviousReachedRunning,
                PreviousStartupCompleted = previous.PreviousStartupCompleted,
            };
            var json = JsonSerializer.Serialize(record, JsonDefaults.Options);
            FileHelper.AtomicWrite(_filePath, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private (string? PreviousPhase, bool PreviousReachedRunning, bool PreviousStartupCompleted) CapturePrevious()
    {
        lock (_previousLock)
        {
            if (_previousCaptured)
            {
                return (_previousPhase, _previousReachedRunning, _previousStartupCompleted);
            }

            // Set before the read, so a failed or corrupt read is not retried. The previous fields
            // then stay null/false for every later write.
            _previousCaptured = true;

            try
            {
                if (File.Exists(_filePath))
                {
                    var existing = File.ReadAllText(_filePath);
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        var record = JsonSerializer.Deserialize<StartupStateRecord>(existing, JsonDefaults.ReadOptions);
                        // A record with a blank phase is ignored like a missing file.
                        if (record != null && !string.IsNullOrWhiteSpace(record.Phase))
                        {
                            _previousPhase = record.Phase;
                            _previousReachedRunning = record.ReachedRunning;
                            _previousStartupCompleted = record.StartupCompleted;
                        }
                    }
                }
            }
            catch
            {
                // Best-effort — a corrupt/unreadable existing marker just means the previous
                // outcome cannot be faithfully preserved; the new marker still records current state.
            }

            return (_previousPhase, _previousReachedRunning, _previousStartupCompleted);
        }
    }

    private static string? Truncate(string? error)
    {
        if (error == null || error.Length <= MaxErrorLength)
        {
            return error;
        }

        var cutoff = MaxErrorLength;
        // Cutting before a high surrogate keeps no lone half of a pair. The result is 4095 or 4096
        // chars plus the 15-char suffix, at most 4111.
        if (char.IsHighSurrogate(error[cutoff - 1]))
        {
            cutoff--;
        }

        return error[..cutoff] + "... [truncated]";
    }

    private static DateTime ResolveProcessStartUtc(DateTime fallback)
    {
        try
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            // StartTime is local time; it is converted to UTC to compare against nowUtc in the
            // liveness check.
            return proc.StartTime.ToUniversalTime();
        }
        catch
        {
            return fallback;
        }
    }
}
