using System.Collections.Concurrent;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

// Decides which rung to switch to when the current rung dies.
//
// Two directions of one probe-driven walk: DOWN (FindLiveFallbackAsync) below the current
// rung when it dies; UP (FindUpgradeAsync) back toward the preferred rung when capacity
// returns. Plus the team-model resolver (ResolveTeamModelAsync) that checks a preferred
// team model against actual liveness.
//
// The capacity evidence is an injected probe so this stays deterministic and
// unit-testable.
public record FailoverResult(FailoverOutcome Outcome, ModelRung? Target)
{
    // Shared instances for the guard outcomes; they carry no target. Construct only the
    // successful outcome, via Switch.
    public static readonly FailoverResult AllDead = new(FailoverOutcome.AllModelsDead, null);
    public static readonly FailoverResult NoMatch = new(FailoverOutcome.NoLadderMatch, null);
    public static readonly FailoverResult Capped = new(FailoverOutcome.CapReached, null);

    /// <summary>
    /// The only way to get a result with a non-null Target.
    /// </summary>
    public static FailoverResult Switch(ModelRung target) => new(FailoverOutcome.Switched, target);
}

/// <summary>
/// _lock guards _triedTargets and _attempts only. Probes run outside it.
/// </summary>
public class ModelFailoverService
{
    private readonly object _lock = new();
    private readonly HashSet<string> _triedTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, TimeSpan, CancellationToken, Task<ClaudeCliService.ModelHealth>> _probe;
    private readonly TimeSpan _probeTimeout;
    private readonly int _maxAttemptsPerIncident;
    private readonly TimeSpan _livenessTtl;
    // Ambiguous probe readings are re-probed after a short TTL; conclusive readings keep
    // the full liveness TTL.
    private readonly TimeSpan _ambiguousTtl;
    // Per-model probe results with their expiry time.
    private readonly ConcurrentDictionary<string, (ClaudeCliService.ModelHealth Health, DateTime ExpiresAt)> _liveness = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<bool>? _isStorming;
    private int _attempts;

    public ModelFailoverService(
        Func<string, TimeSpan, CancellationToken, Task<ClaudeCliService.ModelHealth>> probe,
        TimeSpan? probeTimeout = null,
        int maxAttemptsPerIncident = 3,
        TimeSpan? livenessCacheTtl = null,
        Func<bool>? isStorming = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _isStorming = isStorming;
        // A null or non-positive timeout falls back to 25 s. The same rule applies to the liveness
        // TTL below.
        _probeTimeout = probeTimeout is { } t && t > TimeSpan.Zero ? t : TimeSpan.FromSeconds(25);
        _maxAttemptsPerIncident = Math.Max(1, maxAttemptsPerIncident);
        _livenessTtl = livenessCacheTtl is { } ttl && ttl > TimeSpan.Zero ? ttl : TimeSpan.FromMinutes(5);
        // The smaller of the liveness TTL and 30 s. The default 5 min gives 30 s, and a 10 s TTL
        // gives 10 s.
        _ambiguousTtl = _livenessTtl < TimeSpan.FromSeconds(30) ? _livenessTtl : TimeSpan.FromSeconds(30);
    }

    // Probes one model with the configured timeout.
    public Task<ClaudeCliService.ModelHealth> ProbeAsync(string cliValueOrModel, CancellationToken ct = default) =>
        _probe(cliValueOrModel, _probeTimeout, ct);

    // Team-model resolution: keep the preferred ladder rung unless it probes dead; otherwise
    // return the highest live rung below it. Probe results are cached per model.
    public async Task<string> ResolveTeamModelAsync(string preferredAlias, CancellationToken ct = default)
    {
        var preferred = ClaudeModelLadder.TryResolve(preferredAlias);
        if (preferred is null)
        {
            CoreDiagnostics.Log("TEAM_MODEL_RESOLVE", $"no ladder match for '{preferredAlias}' — passing through unchanged");
            return preferredAlias;
        }

        // During an overload storm, skip probing and keep the preferred rung.
        if (_isStorming?.Invoke() == true)
        {
            CoreDiagnostics.Log("TEAM_MODEL_RESOLVE", $"overload storm — keeping preferred {preferred.CliValue} without probe");
            return preferred.CliValue;
        }

        // Only a Dead reading moves off the preferred rung. Ambiguous keeps it.
        if (await ProbeCachedAsync(preferred.CliValue, ct).ConfigureAwait(false) != ClaudeCliService.ModelHealth.Dead)
            return preferred.CliValue;

        foreach (var rung in ClaudeModelLadder.FallbacksBelow(preferred))
        {
            ct.ThrowIfCancellationRequested();
            // Below the preferred rung, only Alive qualifies. Ambiguous rungs are passed over.
            if (await ProbeCachedAsync(rung.CliValue, ct).ConfigureAwait(false) == ClaudeCliService.ModelHealth.Alive)
            {
                CoreDiagnostics.Log("TEAM_MODEL_RESOLVE", $"'{preferredAlias}' ({preferred.CliValue}) not live — team model resolved to {rung.CliValue}");
                return rung.CliValue;
            }
        }

        // Callers always get a model back, even when nothing below is alive.
        CoreDiagnostics.Log("TEAM_MODEL_RESOLVE", $"no live rung at/below '{preferredAlias}' — falling back to preferred {preferred.CliValue}");
        return preferred.CliValue;
    }

    private async Task<ClaudeCliService.ModelHealth> ProbeCachedAsync(string cliValue, CancellationToken ct)
    {
        // The lookup and the store are separate steps. Concurrent callers for one model may both
        // probe, and the last write wins.
        if (_liveness.TryGetValue(cliValue, out var cached) && cached.ExpiresAt > DateTime.UtcNow)
            return cached.Health;

        var health = await _probe(cliValue, _probeTimeout, ct).ConfigureAwait(false);
        var ttl = health == ClaudeCliService.ModelHealth.Ambiguous ? _ambiguousTtl : _livenessTtl;
        // Expiry counts from when the probe finished, not when it started.
        _liveness[cliValue] = (health, DateTime.UtcNow + ttl);
        return health;
    }

    // Clears the tried targets and the attempt count for a new incident.
    public void ResetIncident()
    {
        lock (_lock)
        {
            _triedTargets.Clear();
            _attempts = 0;
        }
    }

    // Given the model on the dying rung, return the next live model strictly below it on
    // the ladder that was not already tried this incident, or AllDead if none is live.
    // Capped once the per-incident attempt limit is reached.
    public async Task<FailoverResult> FindLiveFallbackAsync(string currentCliValueOrModel, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Only successful switches count toward the cap, so AllDead results use no attempts.
            // With the default 3, the fourth switch in an incident returns Capped until
            // ResetIncident.
            if (_attempts >= _maxAttemptsPerIncident)
            {
                CoreDiagnostics.Log("MODEL_FAILOVER", $"cap reached ({_attempts}/{_maxAttemptsPerIncident}) — not failing over again this incident");
                return FailoverResult.Capped;
            }
        }

        var current = ClaudeModelLadder.TryResolve(currentCliValueOrModel);
        if (current is null)
        {
            CoreDiagnostics.Log("MODEL_FAILOVER", $"no ladder match for '{currentCliValueOrModel}' — cannot fail over");
            return FailoverResult.NoMatch;
        }

        var candidates = ClaudeModelLadder.FallbacksBelow(current);
        var probedAny = false;
        foreach (var rung in candidates)
        {
            ct.ThrowIfCancellationRequested();
            bool skipAnyway;
            // Only selected targets are recorded. Rungs that probed dead are probed again on the
            // next call.
            lock (_lock) skipAnyway = _triedTargets.Contains(rung.CliValue);
            if (skipAnyway)
            {
                CoreDiagnostics.Log("MODEL_FAILOVER", $"skip {rung.CliValue} — already tried this incident");
                continue;
            }
            // Stays false when every candidate was already tried or there were none. The final log
            // uses it to tell those cases apart.
            probedAny = true;

            // Calls the probe directly, bypassing the liveness cache. Each failover reads fresh
            // health and leaves the cache unchanged.
            var health = await _probe(rung.CliValue, _probeTimeout, ct).ConfigureAwait(false);
            CoreDiagnostics.Log("MODEL_FAILOVER", $"probe {rung.CliValue} -> {health}");
            if (health == ClaudeCliService.ModelHealth.Alive)
            {
                lock (_lock)
                {
                    _triedTargets.Add(rung.CliValue);
                    _attempts++;
                }
                CoreDiagnostics.Log("MODEL_FAILOVER", $"selected {rung.CliValue} below {current.CliValue} (attempt {_attempts}/{_maxAttemptsPerIncident})");
                return FailoverResult.Switch(rung);
            }
        }

        CoreDiagnostics.Log("MODEL_FAILOVER", $"no live fallback below {current.CliValue} (candidates={candidates.Count}, probedAny={probedAny})");
        return FailoverResult.AllDead;
    }

    // Returns the highest live rung above current that is <= preferred's representative,
    // or null when none qualifies. Skipped during an overload storm. Uncached probes, and
    // leaves the incident's tried targets and attempt count untouched.
    public async Task<ModelRung?> FindUpgradeAsync(string currentCliValueOrModel, string preferredCliValueOrModel, CancellationToken ct = default)
    {
        // The storm check runs before ladder resolution, so no probe or lookup happens during a
        // storm.
        if (_isStorming?.Invoke() == true)
        {
            CoreDiagnostics.Log("MODEL_PROBE_DEFERRED", "overload storm");
            return null;
        }
        var current = ClaudeModelLadder.TryResolve(currentCliValueOrModel);
        var preferred = ClaudeModelLadder.TryResolve(preferredCliValueOrModel);
        if (current is null || preferred is null)
        {
            CoreDiagnostics.Log("MODEL_UPGRADE", $"no ladder match (current='{currentCliValueOrModel}' preferred='{preferredCliValueOrModel}') — cannot upgrade");
            return null;
        }
        // An equal or lower preferred rank means there is nothing to upgrade to.
        if (preferred.Rank <= current.Rank)
        {
            CoreDiagnostics.Log("MODEL_UPGRADE", $"preferred {preferred.CliValue} not above current {current.CliValue} — nothing to upgrade");
            return null;
        }

        var preferredCap = ClaudeModelLadder.Representative(preferred).Rank;
        // Candidates are capped at the rank of Representative(preferred) and sorted highest first.
        // The first Alive one is therefore the highest live rung; Ambiguous does not qualify.
        var candidates = ClaudeModelLadder.UpgradesAbove(current).Where(r => r.Rank <= preferredCap).OrderByDescending(r => r.Rank).ToList();
        foreach (var rung in candidates)
        {
            ct.ThrowIfCancellationRequested();
            var health = await _probe(rung.CliValue, _probeTimeout, ct).ConfigureAwait(false);
            CoreDiagnostics.Log("MODEL_UPGRADE", $"probe {rung.CliValue} -> {health}");
            if (health == ClaudeCliService.ModelHealth.Alive)
            {
                CoreDiagnostics.Log("MODEL_UPGRADE", $"found live upgrade {rung.CliValue} above {current.CliValue} (<= preferred {preferred.CliValue})");
                return rung;
            }
        }

        CoreDiagnostics.Log("MODEL_UPGRADE", $"no live upgrade above {current.CliValue} (candidates={candidates.Count})");
        return null;
    }
}
