using System.Diagnostics;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Provider-centric worksheet for the nodes page.
///
/// Answers, in rows of provider-per-role: does the node answer at all, in how
/// many milliseconds, and is the configured model actually served?
///
/// Roles come from LlmRoleRouter.KnownRoles. A probe only lists the node's models;
/// it never runs a generation.
/// </summary>
public static class LlmProbeService
{
    /// <summary>
    /// A node that neither answers nor refuses would otherwise block for the OS
    /// connect timeout. 20s bounds each probe.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Rows only, no network call: Answered, RttMs, ModelPresent and Reason stay null.
    /// </summary>
    public static IReadOnlyList<LlmProbeRow> BuildRows(
        CognitRegistry cognits, OpenAiProviderRegistry providers, string? roleFilter)
        => BuildTargets(cognits, providers, roleFilter).Select(t => t.Row).ToList();

    /// <summary>
    /// Probes every resolved (role, cognit) target against its bound provider,
    /// concurrently, and answers for each row in turn: whether the probe answered,
    /// how long it took, and whether the model it names is there.
    /// </summary>
    public static async Task<object> ProbeVerdictsAsync(
        CognitRegistry cognits, OpenAiProviderRegistry providers,
        OpenAiCompatibleService svc, string? roleFilter, CancellationToken ct)
    {
        var rows = await ProbeLiveAsync(BuildTargets(cognits, providers, roleFilter), svc, ct);
        // An anonymous shape with one entry under "verdicts" per row, in the order of the targets.
        return new
        {
            verdicts = rows.Select(r => new
            {
                role = r.Role,
                answered = r.Answered,
                rttMs = r.RttMs,
                modelPresent = r.ModelPresent,
                reason = r.Reason
            }).ToList()
        };
    }

    /// <summary>
    /// Every resolved (role, cognit, provider) triple, in KnownRoles order. Roles without
    /// an assigned cognit, or whose cognit or provider is gone, are skipped.
    /// </summary>
    internal static IReadOnlyList<ProbeTarget> BuildTargets(
        CognitRegistry cognits, OpenAiProviderRegistry providers, string? roleFilter)
    {
        // A non-blank filter replaces KnownRoles outright and probes only that one role.
        IEnumerable<string> roles = !string.IsNullOrWhiteSpace(roleFilter)
            ? new[] { roleFilter! }
            : LlmRoleRouter.KnownRoles;

        var targets = new List<ProbeTarget>();
        foreach (var role in roles)
        {
            var (assignment, cognit) = cognits.ResolveRole(role);
            // Skipped when the role has no assignment, the assignment names no cognit, or the
            // cognit does not resolve.
            if (assignment?.CognitId is null || cognit is null) continue;

            var provider = providers.GetById(cognit.ProviderId);
            if (provider is null) continue;

            var row = new LlmProbeRow(
                role, cognit.Name,
                provider.Name, provider.MachineId,
                provider.ApiEndpoint, cognit.ModelId,
                Answered: null, RttMs: null, ModelPresent: null, Reason: null);
            targets.Add(new ProbeTarget(row, provider, cognit.ModelId));
        }
        return targets;
    }

    /// <summary>
    /// Probes every target concurrently — each probe is bounded by its own timeout,
    /// and the CancellationToken passes through.
    ///
    /// Rows resolved to the same machine, endpoint, key and network setting are one
    /// probe, not several.
    /// </summary>
    internal static async Task<IReadOnlyList<LlmProbeRow>> ProbeLiveAsync(
        IReadOnlyList<ProbeTarget> targets, OpenAiCompatibleService svc, CancellationToken ct)
    {
        // Rows sharing a ProbeKey share one listing, so a node serving several roles is asked
        // once.
        var probed = await Task.WhenAll(targets
            .GroupBy(ProbeKey)
            .ToList()
            .Select(async g =>
            {
                // Every target in the group has the same key, so any member's provider stands for
                // all of them.
                var provider = g.First().Provider;
                var sw = Stopwatch.StartNew();

                // Fires either on the caller's cancellation or on ProbeTimeout, whichever comes
                // first.
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probeCts.CancelAfter(ProbeTimeout);
                var models = new List<OpenAiModelInfo>();
                string? probeError = null;

                try
                {
                    (models, probeError) = await svc.ListModelsAsync(provider, probeCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the timeout can cancel here, so it becomes a row error rather than an
                    // exception.
                    probeError = "probe was cancelled before it answered";
                }
                catch (OperationCanceledException)
                {
                    // The caller cancelled, so this aborts the whole WhenAll instead of being
                    // reported per row.
                    throw;
                }
                catch (Exception e)
                {
                    probeError = $"probe failed: {e.GetType().Name}: {e.Message}";
                }

                sw.Stop();
                // When the timeout fired and the caller did not cancel, the row reports a timeout,
                // even if the listing had already returned.
                if (probeCts.IsCancellationRequested && !ct.IsCancellationRequested)
                    probeError = $"probe timed out after {ProbeTimeout.TotalSeconds:F0}s";

                return (g.Key, Models: models, Error: probeError, sw.ElapsedMilliseconds);
            }));

        var probes = probed
            .ToDictionary(p => p.Key, p => (p.Models, p.Error, p.ElapsedMilliseconds));

        var rows = new List<LlmProbeRow>(targets.Count);
        foreach (var target in targets)
        {
            // Cannot miss, because every target's key was grouped above.
            var probe = probes[ProbeKey(target)];
            if (probe.Error is not null)
            {
                // A failed probe leaves RttMs and ModelPresent null.
                rows.Add(target.Row with
                {
                    Answered = false,
                    Reason = probe.Error
                });
                continue;
            }

            var models = probe.Models;
            var stamp = probe.ElapsedMilliseconds;

            // The match ignores case, so "Llama3" counts as "llama3".
            var present = models.Any(m => string.Equals(m.Id, target.ModelId, StringComparison.OrdinalIgnoreCase));
            rows.Add(target.Row with
            {
                Answered = true,
                RttMs = stamp,
                ModelPresent = present,
                Reason = present ? null :
                    $"reachable, but model '{target.ModelId}' is not in the node's list"
            });
        }
        return rows;
    }

    /// <summary>
    /// Nulls become "", so a null and an empty endpoint share one probe. Only the secret's name is
    /// part of the key.
    /// </summary>
    static (string MachineId, string Endpoint, string Secret, bool AllowPrivateNetwork) ProbeKey(ProbeTarget t)
        => (t.Row.MachineId ?? "", t.Row.Endpoint ?? "", t.Provider.ApiKeySecretName ?? "", t.Provider.AllowPrivateNetwork);

    /// <param name="Row">The row this target produces once probed — role, cognit, bound provider and
    /// the model name the cognit wants, already resolved.</param>
    /// <param name="Provider">The provider whose listing settles the probe for this row.</param>
    /// <param name="ModelId">The model the cognit wants — checked against the node's own list, not trusted.</param>
    internal readonly record struct ProbeTarget(LlmProbeRow Row, OpenAiProvider Provider, string ModelId);
}
