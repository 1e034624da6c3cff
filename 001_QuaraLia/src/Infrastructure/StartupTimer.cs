using System.Diagnostics;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Wall-clock timer that records titled checkpoints through the interactive
/// startup path. Emits into the diagnostic log only once <see cref="Configure"/>
/// enables it; until then marks are buffered in memory. Pure monotonic
/// accounting lives in Core.Services.StartupTimeline.
/// </summary>
public sealed class StartupTimer
{
    /// <summary>
    /// Process-wide slot. It is null until something assigns it.
    /// </summary>
    public static StartupTimer? Current { get; set; }

    /// <summary>
    /// Started at construction, so every total is measured from when this timer was created.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly StartupTimeline _timeline = new();
    private readonly object _gate = new();
    private readonly List<string> _buffered = new();

    // Diagnostic-log enablement gate. The timer is created before the startup
    // policy is known, so Mark() buffers stage entries in memory until
    // Configure receives the final policy.
    private bool? _enabled;

    /// <summary>Append one checkpoint label.</summary>
    public void Mark(string stage)
    {
        try
        {
            lock (_gate)
            {
                // Times are taken when Mark runs, not when the line is logged. Buffered lines
                // therefore keep their original deltas and totals.
                var mark = _timeline.Add(stage, _stopwatch.ElapsedMilliseconds);
                var line = $"stage={mark.Stage} +{mark.DeltaMs}ms total={mark.TotalMs}ms";

                // Diagnostic writes wait for the policy; until Configure is
                // called the line is retained for replay.
                if (_enabled is null)
                {
                    // Buffer until Configure arrives.
                    _buffered.Add(line);
                }
                else if (_enabled == true)
                {
                    DiagnosticLogger.Log("STARTUP_TIMING", line);
                }
            }
        }
        catch
        {
            // Always best-effort. Timing must NEVER abort app startup.
        }
    }

    /// <summary>Record the startup policy for checkpoints that arrive later.</summary>
    public void Configure(bool enabled)
    {
        try
        {
            lock (_gate)
            {
                // After Configure(false) the buffer is discarded and later marks are not logged. A
                // further Configure call affects only marks that follow it.
                _enabled = enabled;
                if (enabled)
                {
                    foreach (var buffered in _buffered)
                        DiagnosticLogger.Log("STARTUP_TIMING", buffered);
                }
                // Cleared in both branches so a second Configure never replays the same lines.
                _buffered.Clear();
            }
        }
        catch { }
    }
}
