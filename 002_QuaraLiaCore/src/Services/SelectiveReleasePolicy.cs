namespace QuaraLia.Core.Services;

// Deterministischer Release-Tick-Kandidaten-Ranker.
// Pure: keine Config-Lesung, kein Registry-Zugriff.
public static class SelectiveReleasePolicy
{
    public static ReleaseCandidate? SelectOne(IReadOnlyList<ReleaseCandidate> candidates)
    {
        // Null or empty input yields null instead of throwing.
        if (candidates == null || candidates.Count == 0) return null;
        var best = candidates[0];
        for (var i = 1; i < candidates.Count; i++)
            if (Ranks(candidates[i], best)) best = candidates[i];
        return best;
    }

    /// <summary>
    /// True only if a strictly outranks b, so full ties keep the earlier list entry; reviews skip
    /// the phase count.
    /// </summary>
    private static bool Ranks(ReleaseCandidate a, ReleaseCandidate b)
    {
        // 1) Review-vor-Impl: NextUnitIsReview wins.
        if (a.NextUnitIsReview != b.NextUnitIsReview)
            return a.NextUnitIsReview;
        // 2) Implementation-Rest: weniger verbleibende Phasen zuerst (pro Feature).
        if (!a.NextUnitIsReview && a.RemainingPhases != b.RemainingPhases)
            return a.RemainingPhases < b.RemainingPhases;
        // 3) Repo-Reihenfolge: ordinal aufsteigend nach FeatureId.
        return string.CompareOrdinal(a.FeatureId, b.FeatureId) < 0;
    }
}
