using System;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// Immutable value-type counters surfaced at the right edge of the Team strip. Six pipeline
/// counters plus <see cref="Total"/>, and <see cref="PipelineCountsText"/> which phrases
/// them in the canonical pipeline ordering.
/// </summary>
public sealed record TeamStripCounts(
    int Backlog,
    int Planning,
    int Paused,
    int Queued,
    int Executing,
    int Done,
    int Total)
{
    /// <summary>The zero baseline.</summary>
    public static readonly TeamStripCounts Empty =
        new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>True iff at least one project is counted — drives the right-edge block's visibility.</summary>
    public bool HasAny => Total > 0;

    /// <summary>
    /// Completed-work fraction (Done ÷ Total) as a rounded 0–100 percentage.
    /// 0 on an empty roster rather than dividing by zero.
    /// </summary>
    public int DonePercent => Total == 0 ? 0 : (int)Math.Round(100.0 * Done / Total);

    /// <summary>
    /// The rendered sentence, always in pipeline order:
    /// Backlog: … | Planning: … | Paused: … | Awaiting for execution: … |
    /// Executing: … | Done: … (N%). Counts are always shown — a zero counter reads
    /// "Planning: 0".
    /// </summary>
    public string PipelineCountsText =>
        $"Backlog: {Backlog} | Planning: {Planning} | Paused: {Paused} | " +
        $"Awaiting for execution: {Queued} | Executing: {Executing} | Done: {Done} ({DonePercent}%)";
}

/// <summary>
/// One running-phase row in the Team strip — a lightweight projection of a single project's
/// running phase.
///
/// Rows are mutated in place (<see cref="Update"/>) rather than swapped for new instances,
/// so item identity stays stable across live feeds.
/// </summary>
public sealed class TeamStripPhaseRowVM : ViewModelBase
{
    // ---- progress: phase counter, label, review round (live feeds change these) ----

    private int _phaseIndex;
    private int _totalPhases;
    private string _phaseName;
    private int _reviewRound;
    private int _maxReviewRounds;

    // ---- identity ----

    /// <summary>The project id the row displays.</summary>
    public string ProjectPath { get; }

    // ---- display labels ----

    private string _projectLabel;
    private string _featureTitle;

    /// <summary>
    /// Creates the row for the given project. Null strings are stored as empty.
    /// </summary>
    public TeamStripPhaseRowVM(
        string projectPath,
        int phaseIndex,
        int totalPhases,
        string phaseName,
        int reviewRound,
        int maxReviewRounds,
        string projectLabel = "",
        string featureTitle = "",
        TeamStripRowStatus status = TeamStripRowStatus.Running,
        string statusDetail = "")
    {
        // The path is fixed for the row's lifetime. Update never changes it, so a row stays tied
        // to one project and is never relabelled to another.
        ProjectPath = projectPath;
        _phaseIndex = phaseIndex;
        _totalPhases = totalPhases;
        // Fields are assigned directly, so construction raises no change notifications. Null
        // strings become "" here, as they do in the setters, so the getters never return null.
        _phaseName = phaseName ?? "";
        _reviewRound = reviewRound;
        _maxReviewRounds = maxReviewRounds;
        _projectLabel = projectLabel ?? "";
        _featureTitle = featureTitle ?? "";
        _status = status;
        _statusDetail = statusDetail ?? "";
    }

    public int PhaseIndex
    {
        get => _phaseIndex;
        private set { if (SetProperty(ref _phaseIndex, value)) RaiseRowTextChanged(); }
    }

    public int TotalPhases
    {
        get => _totalPhases;
        private set { if (SetProperty(ref _totalPhases, value)) RaiseRowTextChanged(); }
    }

    public string PhaseName
    {
        get => _phaseName;
        // Coalescing before storing keeps the field non-null, matching the constructor. That lets
        // the text builders concatenate it without null checks.
        private set { if (SetProperty(ref _phaseName, value ?? "")) RaiseRowTextChanged(); }
    }

    public int ReviewRound
    {
        get => _reviewRound;
        private set { if (SetProperty(ref _reviewRound, value)) RaiseRowTextChanged(); }
    }

    public int MaxReviewRounds
    {
        get => _maxReviewRounds;
        private set { if (SetProperty(ref _maxReviewRounds, value)) RaiseRowTextChanged(); }
    }

    /// <summary>Raised for every progress-property change so bindings to <see cref="RowText"/>, <see cref="ProgressText"/> and <see cref="TitleText"/> stay current.</summary>
    private void RaiseRowTextChanged()
    {
        // ProgressText is RowText, and TitleText can return RowText. All three must be raised
        // together, or a cell showing the fallback title goes stale.
        OnPropertyChanged(nameof(RowText));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(TitleText));
    }

    /// <summary>
    /// Project name shown in the title. Empty when unknown. The setter raises TitleText
    /// change notification.
    /// </summary>
    public string ProjectLabel
    {
        get => _projectLabel;
        private set
        {
            // A label never affects RowText, so only TitleText needs a fresh notification here.
            if (SetProperty(ref _projectLabel, value ?? ""))
                OnPropertyChanged(nameof(TitleText));
        }
    }

    /// <summary>
    /// Feature name shown in the title. Empty when unknown. The setter raises TitleText
    /// change notification. Used by <see cref="TitleText"/> to show
    /// `projectLabel · featureTitle`.
    /// </summary>
    public string FeatureTitle
    {
        get => _featureTitle;
        private set
        {
            if (SetProperty(ref _featureTitle, value ?? ""))
                OnPropertyChanged(nameof(TitleText));
        }
    }

    // ---- attention state: glyph + tooltip reflect the row's status ----

    private TeamStripRowStatus _status;
    private string _statusDetail;

    /// <summary>
    /// Whether this row's process is running or needs attention. The StatusGlyph and
    /// StatusTooltip properties switch on this.
    /// </summary>
    public TeamStripRowStatus Status
    {
        get => _status;
        private set
        {
            // The glyph and the tooltip both switch on the status, so both are raised.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusGlyph));
                OnPropertyChanged(nameof(StatusTooltip));
            }
        }
    }

    /// <summary>
    /// Optional detail text; when non-empty it is used as the tooltip instead of the
    /// default description of <see cref="Status"/>.
    /// </summary>
    public string StatusDetail
    {
        get => _statusDetail;
        private set
        {
            // The detail feeds only the tooltip, so the glyph is not re-raised.
            if (SetProperty(ref _statusDetail, value ?? ""))
                OnPropertyChanged(nameof(StatusTooltip));
        }
    }

    /// <summary>
    /// A distinct glyph per attention state, mapped from <see cref="Status"/>. Any unhandled
    /// status value maps to the NotRunning glyph.
    /// </summary>
    public string StatusGlyph => _status switch
    {
        TeamStripRowStatus.PausedForLimit   => "⏱",
        TeamStripRowStatus.PausedByUser     => "⏸",
        TeamStripRowStatus.PausedForOffline => "⇅",
        TeamStripRowStatus.AwaitingUser     => "❓",
        TeamStripRowStatus.Error            => "✕",
        TeamStripRowStatus.Stalled          => "⚠",
        TeamStripRowStatus.Running          => "●",
        TeamStripRowStatus.NotRunning       => "○",
        _                                   => "○"
    };

    /// <summary>
    /// Human-readable tooltip for the attention glyph. When <see cref="StatusDetail"/> is
    /// non-empty, that text takes priority; otherwise the status is mapped to a short description.
    /// </summary>
    public string StatusTooltip
    {
        get
        {
            // Only null or "" counts as no detail. Whitespace-only text still replaces the default
            // description.
            if (!string.IsNullOrEmpty(_statusDetail))
                return _statusDetail;
            return _status switch
            {
                TeamStripRowStatus.PausedForLimit   => "Paused for usage limit",
                TeamStripRowStatus.PausedByUser     => "Paused by user",
                TeamStripRowStatus.PausedForOffline => "Waiting for internet",
                TeamStripRowStatus.AwaitingUser     => "Waiting for your answer",
                TeamStripRowStatus.Error            => "Session error",
                TeamStripRowStatus.Stalled          => "Session stalled",
                TeamStripRowStatus.Running          => "Running",
                TeamStripRowStatus.NotRunning       => "Not running",
                _                                   => "Not running"
            };
        }
    }

    /// <summary>
    /// Project + Feature labels joined with the middle-dot separator (· U+00B7) when both are
    /// available: `projectLabel · featureTitle`. When only one is available, that one is returned.
    /// When both are empty, falls back to <see cref="RowText"/>.
    /// </summary>
    public string TitleText
    {
        get
        {
            // When both labels are empty, the title falls back to the progress text. That makes
            // TitleText depend on the progress fields as well as on the labels.
            if (string.IsNullOrEmpty(_featureTitle) || string.IsNullOrEmpty(_projectLabel))
            {
                if (string.IsNullOrEmpty(_featureTitle))
                {
                    if (string.IsNullOrEmpty(_projectLabel))
                        return RowText;
                    return _projectLabel;
                }
                return _featureTitle;
            }
            // The separator is only placed between two non-empty labels. This avoids a leading or
            // trailing " · ".
            return _projectLabel + " · " + _featureTitle;
        }
    }

    /// <summary>
    /// Progress text for the Progress cell. Equivalent to <see cref="RowText"/>.
    /// </summary>
    public string ProgressText => RowText;

    /// <summary>
    /// The display string shown on this row, e.g. `3/12 | Your Phase Name | review (1/3)`.
    /// </summary>
    public string RowText => FormatRowText(_phaseIndex, _totalPhases, _phaseName, _reviewRound,
                                           _maxReviewRounds);

    /// <summary>
    /// Renders the row text: <c>phaseIndex/totalPhases | phaseName</c>, with a
    /// <c> | review (N/M)</c> suffix only when both <paramref name="reviewRound"/> and
    /// <paramref name="maxReviewRounds"/> are greater than zero.
    /// </summary>
    public static string FormatRowText(int phaseIndex, int totalPhases, string phaseName,
                                       int reviewRound, int maxReviewRounds)
    {
        // The values are not clamped or checked. An index past the total, or 0/0, is shown as
        // given.
        var row = $"{phaseIndex}/{totalPhases} | {phaseName}";
        // The suffix needs both counts above zero. For example, (3, 12, "Build", 1, 3) gives "3/12
        // | Build | review (1/3)". (3, 12, "Build", 2, 0) gives "3/12 | Build".
        return reviewRound > 0 && maxReviewRounds > 0
            ? $"{row} | review ({reviewRound}/{maxReviewRounds})"
            : row;
    }

    /// <summary>
    /// Updates all per-phase state, the labels and the status in one call. Each setter raises
    /// change notifications only when its value actually changes.
    /// </summary>
    public void Update(
        int phaseIndex,
        int totalPhases,
        string phaseName,
        int reviewRound,
        int maxReviewRounds,
        string projectLabel = "",
        string featureTitle = "",
        TeamStripRowStatus status = TeamStripRowStatus.Running,
        string statusDetail = "")
    {
        // Every argument is applied on each call, so omitting status or statusDetail resets them
        // to Running and empty. Callers must pass the current values again to keep them. Each
        // setter notifies as soon as it runs, so a binding can read RowText while only some fields
        // hold the new values. A call that changes several progress fields raises RowText once per
        // changed field.
        PhaseIndex = phaseIndex;
        TotalPhases = totalPhases;
        PhaseName = phaseName;
        ReviewRound = reviewRound;
        MaxReviewRounds = maxReviewRounds;
        ProjectLabel = projectLabel;
        FeatureTitle = featureTitle;
        Status = status;
        StatusDetail = statusDetail;
    }
}
