using QuaraLia.ViewModels;

namespace QuaraLia.Services;

/// <summary>
/// Per-boundary dedup state for system notices about recognized team-task request
/// blocks that failed to produce a task. <see cref="LastBoundary"/> is the message the
/// current boundary resolved; <see cref="Reported"/> holds the identities already
/// announced for that boundary — plain signatures for detector rejections
/// (<see cref="TeamTaskRejectionReporter.RejectionIdentity"/>) and a reserved sentinel
/// for the lost-opener notice — so re-resolution never announces the same failure twice.
/// The state is owned by the calling chat session, one per chat.
/// </summary>
public sealed class RejectionDedupState
{
    /// <summary>
    /// Compared with != in ResetIfNewBoundary; any other value clears Reported.
    /// </summary>
    public MessageViewModel? LastBoundary;
    public readonly HashSet<string> Reported = new(StringComparer.Ordinal);
}

/// <summary>
/// Reporter behind the visible system notice for recognized team-task request blocks
/// that yielded no task. Two failure modes are covered: a malformed block's rejection
/// reason, and an opener whose candidates all vanished without a proposal and without a
/// reported rejection. Stateless except for the caller-owned
/// <see cref="RejectionDedupState"/>; the rejection notice wording lives in
/// FeatureProposalDetector.FormatRejectionMessage.
/// </summary>
public static class TeamTaskRejectionReporter
{
    /// <summary>Notice for an opener whose candidates all vanished without reporting.</summary>
    public const string LostOpenerNotice =
        "A team-task block was detected but produced neither a task nor a reason — "
        + "nothing was sent to the Team pipeline. Please re-send the block.";

    /// <summary>Sentinel identity for the lost-opener notice inside the dedup set; cannot collide with <see cref="RejectionIdentity"/> outputs (control-character prefix).</summary>
    private static readonly string LostOpenerIdentity = "\x02lost-opener";

    /// <summary>Plain per-boundary identity for one reported rejection (reason + delimiter + preview).</summary>
    public static string RejectionIdentity(FeatureProposalDetector.RejectedBlock r)
        => r.Reason + "\x01" + r.Preview;

    /// <summary>
    /// The system-notice text for rejections not yet reported for this boundary, or null
    /// when nothing new should be shown.
    /// </summary>
    public static string? SelectRejectionNotice(
        MessageViewModel boundary,
        IReadOnlyList<FeatureProposalDetector.RejectedBlock> rejections,
        RejectionDedupState state)
    {
        // Reset must come before the Add loop, or identities from the previous boundary would
        // suppress this one's rejections.
        ResetIfNewBoundary(boundary, state);
        var fresh = new List<FeatureProposalDetector.RejectedBlock>();
        foreach (var r in rejections)
        {
            // Add returns false for identities already present, so duplicates within this list
            // also collapse to a single entry.
            if (state.Reported.Add(RejectionIdentity(r)))
            {
                fresh.Add(r);
            }
        }
        // An empty list, or one whose identities were all reported already, shows nothing.
        if (fresh.Count == 0)
        {
            return null;
        }
        return FeatureProposalDetector.FormatRejectionMessage(fresh);
    }

    /// <summary>
    /// The system-notice text for the lost-opener failure, or null. Fires only when an
    /// opener is present with an empty outcome (neither proposal nor rejection). Shares
    /// the per-boundary dedup set with detector rejections.
    /// </summary>
    public static string? SelectLostOpenerNotice(
        MessageViewModel boundary,
        bool hasOpener,
        int proposalCount,
        int rejectionCount,
        RejectionDedupState state)
    {
        // Returns before ResetIfNewBoundary, so this early exit leaves the state on the previous
        // boundary.
        if (!hasOpener || proposalCount != 0 || rejectionCount != 0)
        {
            return null;
        }
        ResetIfNewBoundary(boundary, state);
        // The sentinel makes this notice show at most once per boundary.
        return state.Reported.Add(LostOpenerIdentity) ? LostOpenerNotice : null;
    }

    /// <summary>
    /// A boundary the state hasn't seen resets it; repeated resolutions of the same
    /// boundary stay deduped.
    /// </summary>
    private static void ResetIfNewBoundary(MessageViewModel boundary, RejectionDedupState state)
    {
        // A new boundary drops every identity, so the same failure on a later message is announced
        // again.
        if (state.LastBoundary != boundary)
        {
            state.Reported.Clear();
            state.LastBoundary = boundary;
        }
    }
}
