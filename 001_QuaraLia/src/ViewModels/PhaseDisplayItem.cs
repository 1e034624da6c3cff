using System.IO;
using System.Linq;
using QuaraLia.Infrastructure;
using QuaraLia.Core.Models;
using FeatureTimings = QuaraLia.Core.Models.FeatureTimings;

namespace QuaraLia.ViewModels;

/// <summary>
/// ViewModel wrapping a BacklogPhase for the feature detail panel.
/// </summary>
public class PhaseDisplayItem : ViewModelBase
{
    private readonly int _maxReviewRetries;
    private readonly BacklogFeature? _owner;

    public BacklogPhase Phase { get; }
    public string FeatureId { get; }

    /// <summary>Task-102: the parent feature this row belongs to (null for standalone rows
    /// constructed without one).</summary>
    internal BacklogFeature? Owner => _owner;

    /// <summary><paramref name="maxReviewRetries"/> defaults to 22; the caller should pass the
    /// per-project value. <paramref name="owner"/> defaults to null for standalone rows.</summary>
    public PhaseDisplayItem(BacklogPhase phase, string featureId, int maxReviewRetries = 22, BacklogFeature? owner = null)
    {
        Phase = phase;
        FeatureId = featureId;
        _maxReviewRetries = maxReviewRetries;
        _owner = owner;
    }

    /// <summary>
    /// Task-76: true when the phase's role is authoritatively an integration review round for
    /// <paramref name="owner"/> — i.e. IntegrationReviewPending is set AND this phase is the owner's
    /// Order-max one. Unlike <c>IsUnderIntegrationReview</c> (which also requires a non-Failed status),
    /// this identifies the terminal row structurally, regardless of its current display status — so
    /// the `ls N` display-number math can reserve its number while the row is still Pending.
    /// </summary>
    public static bool IsIntegrationRoundRowFor(BacklogFeature owner, BacklogPhase phase)
    {
        // Also covers standalone rows: IsUnderIntegrationReview passes _owner! even when it is
        // null, and this check turns that into false.
        if (owner is null || !owner.IntegrationReviewPending) return false;
        // OrderBy is stable, so if several phases share the highest Order, the last one in list
        // order counts. A feature with no phases yields null and never has an integration row.
        var maxOrderPhase = owner.Phases.OrderBy(p => p.Order).LastOrDefault();
        if (maxOrderPhase is null) return false;
        // The Id match catches a different instance of the same phase. An empty Id never matches
        // by Id, so unnamed phases are matched only by reference.
        return ReferenceEquals(maxOrderPhase, phase)
            || (!string.IsNullOrEmpty(phase.Id) && maxOrderPhase.Id == phase.Id);
    }

    /// <summary>True while this row represents THIS feature standing in as the integration round's
    /// row and the phase has not failed.</summary>
    public bool IsUnderIntegrationReview =>
        IsIntegrationRoundRowFor(_owner!, Phase) && Phase.Status != PhaseStatus.Failed;

    /// <summary>
    /// The integration round shows [R] even while Pending or Done. A Failed round falls through to
    /// [!].
    /// </summary>
    public string StatusIcon => IsUnderIntegrationReview ? "[R]" : Phase.Status switch
    {
        PhaseStatus.Done => "[v]",
        PhaseStatus.InProgress => "[>]",
        PhaseStatus.InReview => "[R]",
        PhaseStatus.Pending => "[-]",
        PhaseStatus.Failed => "[!]",
        PhaseStatus.MaxReviewReached => "[~]",
        _ => "[-]"
    };

    public string Title => Phase.Title;
    public string? Plan => Phase.Plan;
    public bool HasPlan => !string.IsNullOrEmpty(Phase.Plan);
    public string? AcceptanceCriteria => Phase.AcceptanceCriteria;
    public bool HasAcceptanceCriteria => !string.IsNullOrEmpty(Phase.AcceptanceCriteria);

    /// <summary>
    /// HH:mm timestamp: completed time for done phases, started time otherwise.
    /// Merged from PhaseSummaryItem.TimeText.
    /// </summary>
    public string TimeText
    {
        get
        {
            // CompletedAt wins over StartedAt. A phase with neither shows an empty string rather
            // than a placeholder.
            if (Phase.CompletedAt.HasValue)
                return Phase.CompletedAt.Value.ToLocalTime().ToString("HH:mm");
            if (Phase.StartedAt.HasValue)
                return Phase.StartedAt.Value.ToLocalTime().ToString("HH:mm");
            return "";
        }
    }

    /// <summary>Task-55: per-phase duration, formatted via the shared FeatureTimings family — running phases tick
    /// (DurationCap = now), finished phases freeze on CompletedAt.</summary>
    private DateTime DurationCap => _owner is not null ? FeatureTimings.WorkCap(_owner, DateTime.UtcNow) : DateTime.UtcNow;
    /// <summary>
    /// Wrapping this phase alone keeps PhaseWork from summing siblings. Without an owner the cap is
    /// plain UtcNow, so the duration keeps growing until CompletedAt is set.
    /// </summary>
    public string DurationText => FeatureTimings.Format(FeatureTimings.PhaseWork(new[] { Phase }, DurationCap));

    /// <summary>True while the phase started but hasn't finished.</summary>
    public bool IsRunning => !Phase.CompletedAt.HasValue && Phase.Status is PhaseStatus.InProgress or PhaseStatus.InReview;

    /// <summary>Called by PhaseRunnerVM.OnTimerTick to keep the visible duration fresh without re-binding the collection.</summary>
    /// <summary>Task-66: also ticks HasSessionHistory so the row's history button re-evaluates as paths
    /// materialise — on a live running phase the FIRST session file may appear AFTER this row was
    /// built. The per-second tick closes that gap so the button enables the moment a file exists.</summary>
    internal void RaiseTick()
    {
        // Both raises are needed: neither property has a backing field, so nothing else tells the
        // binding to re-read them.
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(HasSessionHistory));
    }

    /// <summary>
    /// Task-58: the review round shown on an in-review row.
    /// The current round is ReviewRoundsCompleted + 1; the round within this run is that minus
    /// ReviewRoundsBaseline. Outside 1..max+1 the plain "N rounds" text is shown; otherwise the
    /// in-run round is clamped to the max and rendered as "n/max", with " · N total" appended
    /// once earlier runs exist (baseline > 0).
    /// </summary>
    private string InReviewRoundText
    {
        get
        {
            // Example: ReviewRoundsCompleted 4, baseline 2, max 3 gives total 5 and inRun 3, shown
            // as "3/3 · 5 total". With baseline 0 and completed 2 (max 22) it is "3/22".
            int total = Phase.ReviewRoundsCompleted + 1;
            int inRun = total - Phase.ReviewRoundsBaseline;
            // inRun falls below 1 when the baseline is ahead of the completed count. Such values,
            // and anything past max+1, drop to the plain "N rounds" form.
            if (inRun < 1 || inRun > _maxReviewRetries + 1)
                return $"{total} {BacklogPhase.RoundWord(total)}";
            // inRun == max+1 (the round after the budget) is clamped so it never renders above
            // max, e.g. "3/3" rather than "4/3".
            int shown = Math.Min(inRun, _maxReviewRetries);
            if (Phase.ReviewRoundsBaseline <= 0)
                return $"{shown}/{_maxReviewRetries}";
            return $"{shown}/{_maxReviewRetries} · {total} total";
        }
    }

    public string StatusText
    {
        get
        {
            // The suffix counts ReviewerExecutions, not the round counters used for the in-review
            // text, so the two can differ.
            int rounds = Phase.ReviewerExecutions;
            string roundsSuffix = rounds > 0 ? $" ({rounds} {BacklogPhase.RoundWord(rounds)})" : "";

            var normal = Phase.Status switch
            {
                PhaseStatus.Done => "done" + roundsSuffix,
                PhaseStatus.InProgress => "in progress",
                PhaseStatus.InReview => $"in review ({InReviewRoundText})",
                PhaseStatus.Pending => "pending",
                PhaseStatus.Failed => "failed",
                PhaseStatus.MaxReviewReached => "max re-review reached" + roundsSuffix,
                _ => ""
            };

            // Failed never reaches the overlay because IsUnderIntegrationReview excludes it. Other
            // statuses get a suffix, e.g. "pending · integration review".
            if (!IsUnderIntegrationReview) return normal;

            return Phase.Status switch
            {
                PhaseStatus.InProgress => "integration fix in progress",
                PhaseStatus.InReview => $"integration review ({InReviewRoundText})",
                _ => normal + " · integration review"
            };
        }
    }

    /// <summary>True when this phase exhausted its retry budget.</summary>
    public bool IsMaxReviewReached => Phase.Status == PhaseStatus.MaxReviewReached;

    /// <summary>
    /// Task-56: the phase's exact session-history files, selected from the owning feature's session list.
    /// A phase's .jsonl files are prefixed <c>{featureId}_{phaseId}_</c> — `a11` can NEVER prefix-match `a110`'s
    /// or `a1100`'s files (next char is `_`, not a digit), so the ordinal prefix match is collision-free.
    /// Iterates the in-memory <c>SessionHistoryPaths</c> list, not a fresh directory scan.
    /// </summary>
    public static List<string> SelectPhaseSessionFiles(BacklogFeature feature, string phaseId) =>
        SelectPhaseSessionFiles(feature.SessionHistoryPaths, feature.Id, phaseId);

    /// <summary>Task-58: overload that accepts ONLY the session history path list plus the prefix
    /// components, so callers without a BacklogFeature reference can route through the same prefix rule.</summary>
    public static List<string> SelectPhaseSessionFiles(IEnumerable<string> paths, string featureId, string phaseId)
    {
        // The trailing underscore stops phase "a1" from matching "a10"'s files. An empty path list
        // yields an empty result.
        var prefix = featureId + "_" + phaseId + "_";
        // Only the file name is compared, so the same file name in two directories sorts together
        // regardless of folder.
        return paths
            .Where(p => Path.GetFileName(p).StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)   // date-prefixed filenames sort chronologically
            .ToList();
    }

    /// <summary>Task-66: true when this phase has at least one session-history record (the row's
    /// history affordance is usable).</summary>
    public bool HasSessionHistory => _owner is not null && SelectPhaseSessionFiles(_owner, Phase.Id).Count > 0;
}
