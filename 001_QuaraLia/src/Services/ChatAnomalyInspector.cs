using System.Collections.Generic;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;

namespace QuaraLia.Services;

// Structural reconcile-anomaly inspector — the detection half only. It reads state
// and returns anomalies; it never mutates, so it cannot change what it observes.
// A pure function over snapshots, callable from the reconcile adapter and from unit
// tests without standing up a ChatSessionViewModel.

/// <summary>Which store an anomalous entry lives in.</summary>
public enum AnomalyLayer
{
    /// <summary>The VM's own displayed Messages.</summary>
    Ui,
    /// <summary>The displayed rows disagree with canon.</summary>
    Context,
    /// <summary>Canon itself holds the entry more than once.</summary>
    Disk,
}

/// <summary>What shape the anomaly takes.</summary>
public enum AnomalyKind
{
    /// <summary>More rows of (role, text) than canon carries.</summary>
    DuplicateCopy,
    /// <summary>An assistant turn shown beside a longer turn that starts with its text.</summary>
    DuplicateTruncation,
}

/// <summary>One structural anomaly. Value-equal so consumers can dedupe across ticks
/// with <c>==</c>.</summary>
internal readonly record struct StructuralAnomaly(
    AnomalyKind Kind,
    AnomalyLayer Layer,
    // At most 60 characters of the key, on one line.
    string TextKeyPreview,
    int Count,
    int KeyHash,
    // <c>true</c> → the finding rests on canon and on saved rows only;
    // <c>false</c> → it rests on counters alone.
    bool Confirmed,
    // Exact length of the untruncated key the detector saw. <c>TextKeyPreview.Length
    // >= KeyLength</c> ⇔ complete (Preview() returns the whole string up to 60).
    int KeyLength);

/// <summary>
/// Pure structural detector. Two check families: duplicate copies of a (role, key)
/// pair compared with canon, and shorter assistant turns that a longer nearby turn
/// extends.
/// </summary>
internal static class ChatStructuralAnomalyDetector
{
    // A shorter row and the longer row extending it must lie within this time of
    // each other to count as a truncation pair.
    private static readonly TimeSpan MaxPrefixCollapseSkew = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Keys starting with this are tool identities, not prose, and are left out of the truncation
    /// check.
    /// </summary>
    private const string ToolIdentityPrefix = "tools:";

    // Only assistant prose keys at least this long take part in the prefix check.
    private const int MinPrefixCollapseLength = 64;

    // The prefix check looks only at this many rows at the tail of the displayed list.
    private const int MaxPrefixCollapseTailDepth = 64;

    private const int PreviewLength = 60;

    private static void DetectDuplicateCopies(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> existing,
        IReadOnlyList<(MessageRole Role, string Key, long Seq)> canon,
        bool canonIsFullTranscript,
        List<StructuralAnomaly> anomalies)
    {
        // One pass: count displayed (role,key) rows and how many of them are
        // unsaved (seq 0).
        var displayed = new Dictionary<(MessageRole Role, string Key), (int Total, int Origins)>();
        foreach (var row in existing)
        {
            var k = (row.Role, row.Key);
            displayed.TryGetValue(k, out var t);
            // Origins counts unsaved rows (seq 0). For example, three shown copies with one
            // unsaved give (3, 1).
            displayed[k] = (t.Total + 1, t.Origins + (row.Seq == 0 ? 1 : 0));
        }

        // Counting against canon is trustworthy only when canon is the full transcript.
        Dictionary<(MessageRole Role, string Key), int>? canonCount = null;
        if (canonIsFullTranscript)
        {
            canonCount = new Dictionary<(MessageRole Role, string Key), int>();
            foreach (var row in canon)
            {
                var k = (row.Role, row.Key);
                canonCount.TryGetValue(k, out var n);
                canonCount[k] = n + 1;
            }
        }

        foreach (var ((role, key), (total, origins)) in displayed)
        {
            // Empty keys and System rows never produce a copy finding.
            if (key.Length == 0 || !IsCanonBackedRole(role))
            {
                continue;
            }
            // Confirmed only when canon was counted and every displayed copy is saved.
            var confirmed = canonCount != null && origins == 0;
            AnomalyLayer layer;
            int count;
            if (canonCount == null)
            {
                // Without canon only a mix of saved and unsaved copies is evidence:
                // the unsaved copies are the extras.
                if (total - origins == 0 || origins == 0) continue;
                count = origins;
                layer = AnomalyLayer.Ui;
            }
            else
            {
                canonCount.TryGetValue((role, key), out var canonN);
                // A canon count of 0 is treated as 1, so one shown copy is always allowed. For
                // example, 3 shown with canon 2 gives count 1, and 2 shown with canon 0 gives
                // count 1.
                count = total - Math.Max(1, canonN);
                if (count <= 0) continue;
                // A repeat in canon outranks unsaved copies, which outrank a saved-only mismatch.
                layer = canonN > 1 ? AnomalyLayer.Disk :
                    origins > 0 ? AnomalyLayer.Ui :
                    AnomalyLayer.Context;
            }
            anomalies.Add(Make(AnomalyKind.DuplicateCopy, layer, key, count, confirmed));
        }
    }

    // Truncation companion over the displayed list itself: two rows, same role,
    // one's key a strict prefix of the other's, both prose, within the tail window
    // and within the allowed time skew of each other.
    private static void DetectDuplicateTruncations(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> existing,
        List<StructuralAnomaly> anomalies)
    {
        // Both the shorter and the longer row must lie in the last 64 displayed rows.
        var start = Math.Max(0, existing.Count - MaxPrefixCollapseTailDepth);
        for (var i = start; i < existing.Count; i++)
        {
            var (role, timestamp, key, seq, _) = existing[i];
            if (role != MessageRole.Assistant ||
                !IsProse(key) ||
                key.Length < MinPrefixCollapseLength)
            {
                continue;
            }
            for (var j = start; j < existing.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }
                var longer = existing[j];
                if (role != longer.Role || !IsProse(longer.Key))
                {
                    continue;
                }
                // Duration() makes the skew test symmetric, so the longer row may come before or
                // after.
                if ((timestamp - longer.Timestamp).Duration() > MaxPrefixCollapseSkew)
                {
                    continue;
                }
                // The prefix must be strict: equal keys are left to the copy check.
                if (key.Length >= longer.Key.Length ||
                    !longer.Key.StartsWith(key, StringComparison.Ordinal))
                {
                    continue;
                }
                // Layer is Ui only when both rows are unsaved.
                var layer = seq == 0 && longer.Seq == 0 ? AnomalyLayer.Ui : AnomalyLayer.Context;
                anomalies.Add(Make(
                    AnomalyKind.DuplicateTruncation,
                    layer,
                    key,
                    2,
                    true));
                // Count is fixed at 2, and each shorter row is reported once even if several
                // longer rows extend it.
                break;
            }
        }
    }

    internal static IReadOnlyList<StructuralAnomaly> Detect(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> existing,
        IReadOnlyList<(MessageRole Role, string Key, long Seq)> canon,
        bool canonIsFullTranscript)
    {
        var anomalies = new List<StructuralAnomaly>();
        DetectDuplicateCopies(existing, canon, canonIsFullTranscript, anomalies);
        DetectDuplicateTruncations(existing, anomalies);
        return anomalies;
    }

    // Reconcile-wired wrapper: derives the inputs from ChatSessionViewModel's own
    // reconcile plan instead of re-reading state.
    internal static IReadOnlyList<StructuralAnomaly> Detect(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> existing,
        IReadOnlyList<ChatMessage> canon,
        ChatSessionViewModel.ReconcilePlan plan,
        bool canonIsFullTranscript)
    {
        // A room entry adopted by this tick's plan is left out of the comparison.
        HashSet<int>? adopted = null;
        if (plan.ToAdopt.Count > 0)
        {
            adopted = new HashSet<int>(plan.ToAdopt.Count);
            // Adopted room values are indexes into existing, which is why the filter below matches
            // on the original position.
            foreach (var (room, _, _, _) in plan.ToAdopt) adopted.Add(room);
        }
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> live = adopted == null
            ? existing
            : [.. existing.Where((_, i) => !adopted.Contains(i))];
        IReadOnlyList<(MessageRole Role, string Key, long Seq)> canonTriples;
        // Skipping canon is lossless. When canon is not full, Detect ignores it. When no key
        // repeats, every total is 1, so count = 1 - max(1, canonN) <= 0 and no copy finding can
        // arise.
        if (!canonIsFullTranscript || !HasRepeatedLiveKey(live))
        {
            // Building the canon triples would be wasted work when no displayed
            // (role,key) repeats or canon is not the full transcript.
            canonTriples = [];
        }
        else
        {
            canonTriples = BuildCanonTriples(canon, plan.CanonKeys);
        }
        return Detect(live, canonTriples, canonIsFullTranscript);
    }

    private static bool HasRepeatedLiveKey(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> live)
    {
        HashSet<(MessageRole Role, string Key)> seen = [];
        foreach (var row in live)
        {
            if (row.Key.Length == 0 || !IsCanonBackedRole(row.Role))
            {
                continue;
            }
            if (!seen.Add((row.Role, row.Key)))
            {
                return true;
            }
        }
        return false;
    }

    // System rows are banners, not canon-backed chat history.
    private static bool IsCanonBackedRole(MessageRole role) =>
        role != MessageRole.System;

    private static IReadOnlyList<(MessageRole Role, string Key, long Seq)> BuildCanonTriples(
        IReadOnlyList<ChatMessage> canon,
        string[]? planKeys)
    {
        // Plan keys are reused only when they line up one-to-one with canon; otherwise an empty
        // array of the same length is passed on.
        var keys = planKeys is not null && planKeys.Length == canon.Count
            ? planKeys
            : new string[canon.Count];
        List<(MessageRole Role, string Key, long Seq)> triples = new(canon.Count);
        for (var i = 0; i < canon.Count; i++)
        {
            triples.Add((canon[i].Role, ChatSessionViewModel.CanonKeyAt(canon, keys, i), canon[i].Seq));
        }
        return triples;
    }

    /// <summary>The most severe layer among the anomalies, or null when there are none.</summary>
    internal static AnomalyLayer? WorstLayer(IReadOnlyList<StructuralAnomaly> anomalies)
    {
        if (anomalies.Count == 0)
        {
            return null;
        }
        // Relies on the enum order Ui < Context < Disk. Reordering AnomalyLayer changes which
        // layer counts as worst.
        var worst = AnomalyLayer.Ui;
        foreach (var anomaly in anomalies)
        {
            if (anomaly.Layer > worst)
            {
                worst = anomaly.Layer;
            }
        }
        return worst;
    }

    private static StructuralAnomaly Make(AnomalyKind kind, AnomalyLayer layer, string textKey, int count, bool confirmed) =>
        new(kind, layer, Preview(textKey), count, textKey.GetHashCode(StringComparison.Ordinal), confirmed, textKey.Length);

    private static bool IsProse(string textKey) =>
        textKey.Length > 0 && !textKey.StartsWith(ToolIdentityPrefix, StringComparison.Ordinal);

    private static string Preview(string textKey)
    {
        if (textKey.Length <= PreviewLength)
        {
            return OneLine(textKey);
        }
        var cut = PreviewLength;
        // Never split a surrogate pair.
        if (char.IsHighSurrogate(textKey[cut - 1]))
        {
            cut--;
        }
        return OneLine(textKey.Substring(0, cut)) + "…";
    }

    private static string OneLine(string s)
    {
        if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
        {
            // "\r\n" is replaced first so that a CRLF becomes one ⏎, not two.
            return s.Replace("\r\n", "⏎").Replace('\n', '⏎').Replace('\r', '⏎');
        }
        return s;
    }
}
