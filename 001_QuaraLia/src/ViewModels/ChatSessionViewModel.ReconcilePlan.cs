using QuaraLia.Core.Models;

namespace QuaraLia.ViewModels;

// The reconcile tick's plan: how the displayed rows line up with canon (the stored history).
// WPF-free, so ChatStructuralAnomalyDetector can be run over it without a live session.
public partial class ChatSessionViewModel
{
    /// <summary>
    /// One tick's plan. <c>ToAdopt</c>: unsaved displayed rows (Room = index in the displayed
    /// list) that canon already holds, each with the canon index and sequence number it takes.
    /// <c>CanonKeys</c>: the text keys of canon, index for index (filled as they are read).
    /// </summary>
    internal sealed record ReconcilePlan(
        IReadOnlyList<(int Room, int Canon, long Seq, string Key)> ToAdopt,
        string[]? CanonKeys);

    /// <summary>Why a canon entry would be inserted into the displayed rows (path D).</summary>
    internal enum PathDInsertReason
    {
    }

    /// <summary>
    /// The comparison key of a message: its text, or for a text-less turn its tool identity
    /// ("tools:" + the tool-use ids), or "" when it has neither.
    /// </summary>
    internal static string TextKey(string? text, IEnumerable<string?> toolUseIds)
    {
        if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        var ids = string.Join(",", toolUseIds.Where(id => !string.IsNullOrEmpty(id)));
        return ids.Length == 0 ? "" : "tools:" + ids;
    }

    /// <summary>The key of canon[i], computed once into <paramref name="keys"/>.</summary>
    internal static string CanonKeyAt(IReadOnlyList<ChatMessage> canon, string[] keys, int i)
        => keys[i] ??= TextKey(canon[i].Text, canon[i].ToolUses.Select(t => t.ToolUseId));

    /// <summary>
    /// Pairs each unsaved displayed row (seq 0) with the first canon entry of the same role and
    /// key whose sequence number no displayed row holds yet.
    /// </summary>
    internal static ReconcilePlan BuildReconcilePlan(
        IReadOnlyList<(MessageRole Role, DateTime Timestamp, string Key, long Seq, string ToolId)> existing,
        IReadOnlyList<ChatMessage> canon)
    {
        var keys = new string[canon.Count];
        var held = existing.Where(r => r.Seq != 0).Select(r => r.Seq).ToHashSet();
        var toAdopt = new List<(int Room, int Canon, long Seq, string Key)>();
        for (var room = 0; room < existing.Count; room++)
        {
            var row = existing[room];
            if (row.Seq != 0 || row.Key.Length == 0) continue;
            for (var i = 0; i < canon.Count; i++)
            {
                if (canon[i].Seq == 0 || canon[i].Role != row.Role || held.Contains(canon[i].Seq)) continue;
                if (CanonKeyAt(canon, keys, i) != row.Key) continue;
                held.Add(canon[i].Seq);
                toAdopt.Add((room, i, canon[i].Seq, row.Key));
                break;
            }
        }
        return new ReconcilePlan(toAdopt, keys);
    }
}
