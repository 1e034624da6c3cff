using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Resolves the <b>per-cognit context-window size in tokens</b> reported on the agent-state
/// transcript (how full a cognit's conversation is), given an active provider + model and an
/// optional per-cognit override.
///
/// <para>
/// "Context window" here is denominated in <b>tokens</b>, the unit providers actually meter and
/// the unit the transcript's fill indicator reads.
/// </para>
///
/// <para>
/// Resolution order:
/// <list type="number">
/// <item>Per-cognit override → use it as-is. The admin's explicit per-cognit pin is
/// authoritative and needs no further vendor query.</item>
/// <item>Vendor query — for LOCAL providers only — against the active <c>(Provider, Model)</c>,
/// routed through <see cref="OpenAiCompatibleService.ProbeLmStudioContextWindowAsync"/>.</item>
/// <item>Hard default of 32_768 with a logged audit line.</item>
/// </list>
/// </para>
///
/// <para>
/// <b>Per-process cache.</b> The outcome of each resolution — an override, a vendor-probed window,
/// or the default — is memoized for the resolver's (host) lifetime and re-served to every caller.
/// A given provider+model pair therefore makes AT MOST ONE probe round-trip per process.
/// A transient probe miss (network error, no loaded instance, non-positive value) resolves to the
/// default and that default is cached like any other; restart the host once the runtime is
/// answering again.
/// </para>
/// </summary>
public sealed class ContextWindowResolver
{
    private readonly long _default;
    private readonly Func<OpenAiProvider, string, CancellationToken, Task<long?>> _vendorProbe;

    public ContextWindowResolver(OpenAiCompatibleService llm, long defaultWindowTokens = 32_768)
        : this(
            (llm ?? throw new ArgumentNullException(nameof(llm))).ProbeLmStudioContextWindowAsync,
            defaultWindowTokens)
    {
    }

    /// <summary>
    /// Resolution memo: for the resolver's (host) lifetime, one value per
    /// <c>(providerId, modelId, override)</c>. Resolution is a pure function of those inputs (plus the
    /// construction-time vendor probe and default), and the per-cognit override that can change
    /// between calls is part of the key — so memoizing can never serve a stale window, it only
    /// converges every caller onto the one outcome the first caller computed.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Bounds each probe call. It is a field so that tests can shorten it.
    /// </summary>
    internal TimeSpan VendorProbeTimeout = TimeSpan.FromSeconds(4);

    /// <summary>Test seam: injects the vendor probe. Production uses the <see cref="OpenAiCompatibleService"/> ctor.</summary>
    internal ContextWindowResolver(
        Func<OpenAiProvider, string, CancellationToken, Task<long?>> vendorProbe,
        long defaultWindowTokens = 32_768)
    {
        _vendorProbe = vendorProbe ?? throw new ArgumentNullException(nameof(vendorProbe));
        // A non-positive default is replaced with 32_768.
        _default = defaultWindowTokens > 0 ? defaultWindowTokens : 32_768;
    }

    /// <summary>
    /// Reads the loaded context window for the active (provider, model) pair. The synchronous
    /// shape is deliberate: callers sit inside <see cref="TranscriptProjector"/>'s synchronous
    /// pipeline, so the asynchronous probe is sync-bridged here.
    /// <para>
    /// Served from the per-process cache after the first resolution for a given key; the probe's
    /// diagnostics therefore fire once per key per process, not once per caller. A cognit-override
    /// change (which keys a distinct entry) or a provider+model change resolves fresh.
    /// </para>
    /// </summary>
    public long Resolve(OpenAiProvider? provider, string modelId, int? cognitContextWindowTokens)
    {
        // Newline-joined key; a null provider or override leaves its segment empty. Example:
        // provider "p", model "m", override 8192 give "p\nm\n8192".
        var key = provider?.Id + "\n" + modelId + "\n" + cognitContextWindowTokens;
        if (_cache.TryGetValue(key, out var cached))
            return cached;

        // A zero or negative override does not count as a pin and falls through to the probe or
        // the default, but it still keys its own entry.
        var resolved = ResolveUncached(provider, modelId, cognitContextWindowTokens);
        // The default produced by a failed probe is cached as well, so that pair is not probed
        // again for the lifetime of this resolver.
        _cache[key] = resolved;
        return resolved;
    }

    private long ResolveUncached(OpenAiProvider? provider, string modelId, int? cognitContextWindowTokens)
    {
        // 1. Per-cognit override — admin's explicit pin wins, no vendor query.
        if (cognitContextWindowTokens is { } cap && cap > 0)
        {
            CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                $"Context window discovered from per-cognit override: {cap} tokens " +
                $"(provider='{provider?.Id}', model='{modelId}').");
            return cap;
        }

        // 2. Vendor query — LOCAL providers only (MachineId empty). A node-bound provider's
        // serving runtime lives on a paired node the host's own runtime can't enumerate.
        if (provider != null && string.IsNullOrEmpty(provider.MachineId) && !string.IsNullOrWhiteSpace(modelId))
        {
            var probed = TryVendorProbe(provider, modelId);
            if (probed is { } resolved && resolved > 0)
            {
                CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                    $"Context window discovered from vendor probe: {resolved} tokens " +
                    $"(provider='{provider.Id}', model='{modelId}').");
                return resolved;
            }
        }

        // 3. Fallback default — log so the operator sees what's happening when the dropdown shows
        // an unexpected context budget for an otherwise-loaded model.
        CoreDiagnostics.Log("AGENT_TRANSCRIPT",
            $"Context window discovered from default: {_default} tokens " +
            $"(provider='{provider?.Id}', model='{modelId}'); per-cognit override unset" +
            (provider != null && !string.IsNullOrEmpty(provider.MachineId)
                ? ", vendor probe skipped (node-bound)."
                : ", vendor probe silent."));

        return _default;
    }

    private long? TryVendorProbe(OpenAiProvider provider, string modelId)
    {
        try
        {
            // The token cancels the probe after VendorProbeTimeout. A cancellation the probe
            // raises from it lands in the catch below and is treated like any failure.
            using var cts = new CancellationTokenSource(VendorProbeTimeout);
            // This blocks the calling thread until the probe finishes. GetResult rethrows the
            // probe's own exception rather than an AggregateException.
            var vendorValue = _vendorProbe(provider, modelId, cts.Token).GetAwaiter().GetResult();
            if (vendorValue is { } v && v > 0)
                return v;

            // Probe returned null (timeout / network / unknown model / unrecognised runtime).
            CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                $"Context-window vendor probe returned no usable window for model='{modelId}' " +
                $"(provider='{provider.Id}') — falling through to the default.");
            return null;
        }
        catch (Exception ex)
        {
            // No exception path leaks past the chain. A watching operator sees the audit line and
            // knows the dropdown default is a fallback.
            CoreDiagnostics.Log("AGENT_TRANSCRIPT",
                $"Context-window vendor probe failed for model='{modelId}' (provider='{provider.Id}'): " +
                $"{ex.GetType().Name} — falling through to the default.");
            return null;
        }
    }
}
