namespace QuaraLia.Core.Services;

using QuaraLia.Core.Models;

using static ClaudeCliService;

/// <summary>
/// Server-driven model failover service. Pure logic — no UI, no
/// <see cref="ClaudeCliService"/> concrete reference.
///
/// <para>The probe is injected so callers can supply any mapping of
/// rung-value → <see cref="ModelHealth"/> verdict.</para>
///
/// <para>Call shape:</para>
/// <code>
/// FailoverResult r = await failover.FindLiveFallbackAsync(currentModel, ct);
/// if (r is { Outcome: FailoverOutcome.Switched, Target: var rung })
///     Model = rung.CliValue;
/// else if (ReferenceEquals(r, FailoverResult.AllDead))
///     -> existing fatal-error path
/// </code>
/// </summary>
public class ModelFailoverService
{
    /// <summary>
    /// Probe seam taking rung value, timeout and token; the service never talks to the API itself,
    /// so tests can map rung values to verdicts directly.
    /// </summary>
    private readonly Func<string, TimeSpan, CancellationToken, Task<ModelHealth>> _probe;
    private readonly TimeSpan _probeTimeout;
    private readonly int _maxAttemptsPerIncident;
    private readonly TimeSpan _livenessTtl;
    private readonly TimeSpan _ambiguousTtl;
    private readonly Func<bool>? _isStorming;
    /// <summary>
    /// Guards _triedTargets and _attempts only; _liveness is a concurrent dictionary and is read
    /// and written without this lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly HashSet<string> _triedTargets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed case-insensitively like _triedTargets, so differently cased rung values share one
    /// cached verdict and expiry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (ModelHealth Health, DateTime ValidUntilUtc)> _liveness = new(StringComparer.OrdinalIgnoreCase);
    private int _attempts;

    /// <param name="probe">
    /// Health probe seam, called with the rung value, the per-probe timeout and the cancellation token.
    /// </param>
    /// <param name="probeTimeout">
    /// Per-probe timeout. Defaults to 25s.
    /// </param>
    /// <param name="maxAttemptsPerIncident">
    /// Circuit-breaker cap. Defaults to 3.
    /// </param>
    /// <param name="livenessCacheTtl">
    /// How long a probe result is reused before the next check hits the API again. Defaults to 5 minutes — rung verdicts change for capacity/deprecation reasons, not per-second, so a team launch (which resolves one rung per member) pays the health-check cost once, not per member.
    /// </param>
    /// <param name="isStorming">
    /// Optional lockdown gate; while it returns true no probe is performed.
    /// </param>
    public ModelFailoverService(
        Func<string, TimeSpan, CancellationToken, Task<ModelHealth>> probe,
        TimeSpan? probeTimeout = null,
        int maxAttemptsPerIncident = 3,
        TimeSpan? livenessCacheTtl = null,
        Func<bool>? isStorming = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _isStorming = isStorming;
        // Zero, negative or missing timeouts all fall back to 25s, so a probe never runs with a
        // non-positive timeout.
        _probeTimeout = probeTimeout is { } t && t > TimeSpan.Zero
            ? t
            : TimeSpan.FromSeconds(25);
        // A cap of zero or below is raised to 1, so at least one failover is always allowed per
        // incident.
        _maxAttemptsPerIncident = Math.Max(1, maxAttemptsPerIncident);
        _livenessTtl = livenessCacheTtl is { } ttl && ttl > TimeSpan.Zero ? ttl : TimeSpan.FromMinutes(5);
        // Ambiguous verdicts live for at most 30s, or for the whole TTL if that is shorter; with a
        // 10s TTL both are 10s.
        _ambiguousTtl = _livenessTtl < TimeSpan.FromSeconds(30) ? _livenessTtl : TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Uncached, direct probe: every call reaches the probe seam regardless of _liveness.
    /// </summary>
    public Task<ModelHealth> ProbeAsync(string cliValueOrModel, CancellationToken ct = default)
        => _probe(cliValueOrModel, _probeTimeout, ct);

    /// <summary>
    /// One-shot primitive at team-launch time. Resolves a user-preferred model alias to a LIVE
    /// rung without speculatively probing the whole ladder. Probes only the preferred rung first
    /// (one API call, the common case); only if it is Dead does it walk DOWN the ladder, skipping
    /// the known-Dead preferred rung. Returns the preferred rung's CliValue if nothing is known to
    /// be better. Pass-through for unresolvable aliases (user-defined agents / future models) so
    /// the call site can use it unconditionally.
    /// </summary>
    public async Task<string> ResolveTeamModelAsync(string preferredAlias, CancellationToken ct = default)
    {
        // Unresolvable aliases are returned untouched so user-defined agents and future model
        // values still launch.
        var preferred = ClaudeModelLadder.TryResolve(preferredAlias);
        if (preferred is null)
        {
            CoreDiagnostics.Log("TEAM_MODEL_RESOLVE", $"no ladder match for '{preferredAlias}' — passing through unchanged");
            return preferredAlias;
        }

        // Storm = the API is demonstrably failing. Launching team members then is guaranteed to burn
        // rate limit on calls that will die anyway. Keep the preferred value.
        if (_isStorming?.Invoke() == true)
        {
            CoreDiagnostics.Log("TEAM_MODEL_RESOLVE",
                $"overload storm — keeping preferred {preferred.CliValue} without probe");
            return preferred.CliValue;
        }

        // Probe the preferred rung FIRST, on its own. Only if it is Dead do we walk the ladder.
        if (await ProbeCachedAsync(preferred.CliValue, ct).ConfigureAwait(false) != ModelHealth.Dead)
        {
            return preferred.CliValue;
        }

        // Only rungs below the preferred one are walked, so team launch never picks a model above
        // the user's choice.
        foreach (var rung in ClaudeModelLadder.FallbacksBelow(preferred))
        {
            ct.ThrowIfCancellationRequested();
            // Ambiguous and Dead rungs are both passed over; only a cached or fresh Live verdict
            // wins.
            if (await ProbeCachedAsync(rung.CliValue, ct).ConfigureAwait(false) == ModelHealth.Live)
            {
                CoreDiagnostics.Log("TEAM_MODEL_RESOLVE",
                    $"'{preferredAlias}' ({preferred.CliValue}) not live — team model resolved to {rung.CliValue}");
                return rung.CliValue;
            }
        }

        // The downward walk found nothing live — fall back to the user's preferred model.
        CoreDiagnostics.Log("TEAM_MODEL_RESOLVE",
            $"no live rung at/below '{preferredAlias}' — falling back to preferred {preferred.CliValue}");
        return preferred.CliValue;
    }

    /// <summary>Probe result cached per rung for _livenessTtl; Ambiguous verdicts for a shorter time.</summary>
    private async Task<ModelHealth> ProbeCachedAsync(string cliValue, CancellationToken ct)
    {
        // An expired entry is not removed; it is simply overwritten by the fresh probe below.
        if (_liveness.TryGetValue(cliValue, out var cached) && cached.ValidUntilUtc > DateTime.UtcNow)
        {
            return cached.Health;
        }

        var health = await _probe(cliValue, _probeTimeout, ct).ConfigureAwait(false);
        // A verdict the probe could NOT make expires fast — it can only get better, and must
        // never be held for the full TTL the way a real Live/Dead is.
        var ttl = health == ModelHealth.Ambiguous ? _ambiguousTtl : _livenessTtl;
        // Concurrent misses on the same rung may both probe; the later write wins, which is
        // harmless since both are fresh.
        _liveness[cliValue] = (health, DateTime.UtcNow + ttl);
        return health;
    }

    /// <summary>
    /// Reset the incident-scoped state. Must be called when a new turn starts.
    /// </summary>
    public void ResetIncident()
    {
        // Clearing both together keeps the cap count and the tried set describing the same
        // incident.
        lock (_lock)
        {
            _triedTargets.Clear();
            _attempts = 0;
        }
    }

    /// <summary>
    /// Walk the ladder below <paramref name="currentCliValueOrModel"/>,
    /// probing each candidate in priority order. Returns the first <see cref="ModelHealth.Live"/>
    /// candidate as a <see cref="FailoverResult"/>.
    ///
    /// <para>Candidate filtering:</para>
    /// <list type="bullet">
    ///   <item>Skip rungs already in <see cref="_triedTargets"/> this incident.</item>
    ///   <item>Only rungs below the current one are considered — no upgrades.</item>
    /// </list>
    ///
    /// <para>Circuit breaker: once <see cref="_attempts"/> reaches the cap,
    /// returns <see cref="FailoverResult.Capped"/> without probing. Caller
    /// falls through to the existing fatal-error path.</para>
    /// </summary>
    public async Task<FailoverResult> FindLiveFallbackAsync(
        string currentCliValueOrModel,
        CancellationToken ct = default)
    {
        // Decide circuit-breaker as a single locked read so concurrent callers
        // do not race past the cap.
        lock (_lock)
        {
            // This check and the later increment are separate locked sections, so concurrent
            // callers that both pass here can each switch and push _attempts past the cap.
            if (_attempts >= _maxAttemptsPerIncident)
            {
                CoreDiagnostics.Log("MODEL_FAILOVER",
                    $"cap reached ({_attempts}/{_maxAttemptsPerIncident}) — not failing over again this incident");
                return FailoverResult.Capped;
            }
        }

        // Resolution happens after the cap check, so a capped service returns Capped even for an
        // unresolvable model.
        var current = ClaudeModelLadder.TryResolve(currentCliValueOrModel);
        if (current is null)
        {
            CoreDiagnostics.Log("MODEL_FAILOVER",
                $"no ladder match for '{currentCliValueOrModel}' — cannot fail over");
            return FailoverResult.NoMatch;
        }

        var candidates = ClaudeModelLadder.FallbacksBelow(current);
        var probedAny = false;

        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();

            // Skip already-tried (defence against probing the same rung twice in one incident).
            bool alreadyTried;
            // A rung is added to the tried set only when it is selected as Live, so Dead or
            // Ambiguous rungs are probed again on the next call this incident.
            lock (_lock) alreadyTried = _triedTargets.Contains(candidate.CliValue);
            if (alreadyTried)
            {
                CoreDiagnostics.Log("MODEL_FAILOVER", $"skip {candidate.CliValue} — already tried this incident");
                continue;
            }

            probedAny = true;
            // Uncached on purpose: failover probes bypass _liveness so a stale Live verdict cannot
            // send a turn to a failing rung.
            var health = await _probe(candidate.CliValue, _probeTimeout, ct).ConfigureAwait(false);
            CoreDiagnostics.Log("MODEL_FAILOVER", $"probe {candidate.CliValue} -> {health}");

            if (health == ModelHealth.Live)
            {
                lock (_lock)
                {
                    _triedTargets.Add(candidate.CliValue);
                    // The cap counts successful switches only; calls that end in AllDead or
                    // NoMatch do not consume an attempt.
                    _attempts++;
                }
                CoreDiagnostics.Log("MODEL_FAILOVER",
                    $"selected {candidate.CliValue} below {current.CliValue} (attempt {_attempts}/{_maxAttemptsPerIncident})");
                return FailoverResult.Switch(candidate);
            }
        }

        CoreDiagnostics.Log("MODEL_FAILOVER",
            $"no live fallback below {current.CliValue} (candidates={candidates.Count}, probedAny={probedAny})");
        // Also returned when every candidate was skipped as already tried, with probedAny false in
        // the log.
        return FailoverResult.AllDead;
    }

    /// <summary>
    /// Find a higher-ranked <b>live</b> rung for a proactive upgrade.
    ///
    /// <para>Cheap ladder checks run first. Probes only fire when the resolved <c>preferred</c>
    /// rung is strictly above <c>current</c>. Upgrades are allowed only up to
    /// <c>representative(preferred)</c>.</para>
    ///
    /// <para>Storm deferral: if <see cref="_isStorming"/> is true, the overload-storm lockdown is
    /// active and no probe is performed — upgrades resume after the storm clears.</para>
    /// </summary>
    public async Task<ModelRung?> FindUpgradeAsync(
        string? currentCliValueOrModel,
        string? preferredCliValueOrModel,
        CancellationToken ct = default)
    {
        // Checked before resolving the models so a storm costs no ladder work and no API call.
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

        // Equal rank also stops here, so a current model already at the preferred rung never
        // triggers probes.
        if (preferred.Rank <= current.Rank)
        {
            CoreDiagnostics.Log("MODEL_UPGRADE", $"preferred {preferred.CliValue} not above current {current.CliValue} — nothing to upgrade");
            return null;
        }

        // Cap at representative(preferred): never upgrade past the user's preferred family.
        var preferredCap = ClaudeModelLadder.Representative(preferred).Rank;
        // Highest rank first, so the first Live candidate is the best allowed upgrade and lower
        // ones are not probed.
        var candidates = ClaudeModelLadder.UpgradesAbove(current)
            .Where(r => r.Rank <= preferredCap)
            .OrderByDescending(r => r.Rank)
            .ToList();

        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();
            var health = await _probe(candidate.CliValue, _probeTimeout, ct).ConfigureAwait(false);
            CoreDiagnostics.Log("MODEL_UPGRADE", $"probe {candidate.CliValue} -> {health}");

            if (health == ModelHealth.Live)
            {
                CoreDiagnostics.Log("MODEL_UPGRADE",
                    $"found live upgrade {candidate.CliValue} above {current.CliValue} (<= preferred {preferred.CliValue})");
                return candidate;
            }
        }

        CoreDiagnostics.Log("MODEL_UPGRADE", $"no live upgrade above {current.CliValue} (candidates={candidates.Count})");
        return null;
    }
}
