using System.Collections.Generic;
using System.Linq;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One machine-generated ("phantom") turn collapsed into a single transcript row.
/// The group owns its member message view-models; it exists only in the view-model
/// layer — the underlying conversation data is not modified.
/// </summary>
public sealed class MachineTurnGroupViewModel : ViewModelBase
{
	/// <summary>
	/// Adding or removing members raises no change notification; RaiseMetadataChanged and
	/// RecomputeStatus must be called after.
	/// </summary>
	public List<MessageViewModel> Members { get; } = new List<MessageViewModel>();

	private bool _isExpanded = true;   // expanded by default
	public bool IsExpanded
	{
		get => _isExpanded;
		set
		{
			// Members are notified only when the value actually changes, so repeated sets with the
			// same value raise nothing.
			if (_isExpanded == value)
			{
				return;
			}
			_isExpanded = value;
			OnPropertyChanged(nameof(IsExpanded));
			foreach (var member in Members)
			{
				member.NotifyGroupExpansionChanged();
			}
		}
	}

	/// <summary>True once the user has manually toggled this group.</summary>
	public bool UserToggled { get; set; }

	/// <summary>
	/// True while this group's expansion was forced open by a transcript search, so it
	/// can be put back afterwards.
	/// </summary>
	public bool SearchExpanded { get; set; }
	private bool _preSearchExpanded;

	/// <summary>
	/// Expand this group for a transcript search, remembering the expansion that was in
	/// effect before so <see cref="RestoreAfterSearch"/> can put it back.
	/// </summary>
	public void MarkSearchExpanded()
	{
		// Only the first call of a search records the prior state; a later call while already
		// search-expanded would otherwise overwrite it with true and the group would stay open
		// after restore.
		if (!SearchExpanded)
		{
			_preSearchExpanded = IsExpanded;
			SearchExpanded = true;
		}
		IsExpanded = true;
	}

	/// <summary>
	/// Restore the expansion that was in effect before a transcript search, and clear
	/// <see cref="SearchExpanded"/>. No-op if this group wasn't search-expanded.
	/// </summary>
	public void RestoreAfterSearch()
	{
		if (!SearchExpanded)
		{
			return;
		}
		SearchExpanded = false;
		IsExpanded = _preSearchExpanded;
	}

	/// <summary>
	/// True when the requester is the human ("you") rather than another assistant/agent.
	/// Changes the attribution/status wording.
	/// </summary>
	public bool IsUserTurn { get; set; }

	// "From: <requester> → <body>". The body varies with the status, so a turn that
	// produced no answer never reads as a success.
	public string Attribution
	{
		get
		{
			if (this.IsUserTurn)
			{
				// Every status switch in this class throws on an unlisted value, so a new
				// MachineTurnStatus member needs a case in each of them.
				return this.Status switch
				{
					MachineTurnStatus.Handled => $"From: {this.RequesterText} → Answered",
					MachineTurnStatus.InProgress => $"From: {this.RequesterText} → In progress",
					MachineTurnStatus.NeedsAttention => $"From: {this.RequesterText} → Waiting for you",
					MachineTurnStatus.Unanswered => $"From: {this.RequesterText} → No answer yet",
					_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
				};
			}
			return this.Status switch
			{
				MachineTurnStatus.Handled => $"From: {this.RequesterText} → Handled by: cognit",
				MachineTurnStatus.InProgress => $"From: {this.RequesterText} → Being handled by: cognit",
				MachineTurnStatus.NeedsAttention => $"From: {this.RequesterText} → Waiting for you",
				MachineTurnStatus.Unanswered => $"From: {this.RequesterText} → No answer was produced",
				_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
			};
		}
	}

	/// <summary>
	/// Recompute <see cref="Status"/> from the members and the last live state, and raise
	/// the status-dependent property changes.
	/// </summary>
	public void RecomputeStatus()
	{
		this.Status = MachineTurnGrouping.ClassifyStatus(this, this._lastIsLive);
		this.RaiseStatusChanged();
	}

	public string StatusText => this.IsUserTurn
		? this.Status switch
		{
			MachineTurnStatus.Handled => "Answered",
			MachineTurnStatus.InProgress => "Working on it…",
			MachineTurnStatus.NeedsAttention => "Waiting for you",
			MachineTurnStatus.Unanswered => "No answer yet",
			_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
		}
		: this.Status switch
		{
			MachineTurnStatus.Handled => "The cognit handled it",
			MachineTurnStatus.InProgress => "The cognit is handling it…",
			MachineTurnStatus.NeedsAttention => "Waiting for you",
			MachineTurnStatus.Unanswered => "No answer was produced",
			_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
		};

	// Distinct shape per state, so status is not conveyed by colour alone.
	public string StatusGlyph => this.Status switch
	{
		MachineTurnStatus.Handled => "✓",
		MachineTurnStatus.InProgress => "●",
		MachineTurnStatus.NeedsAttention => "⚠",
		MachineTurnStatus.Unanswered => "○",
		_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
	};

	// Brush resource KEY only; the colour itself is resolved by the view.
	public string StatusBrushKey => this.Status switch
	{
		MachineTurnStatus.Handled => "SuccessBrush",
		MachineTurnStatus.InProgress => "SystemTriggerAccentBrush",
		MachineTurnStatus.NeedsAttention => "WarningBrush",
		MachineTurnStatus.Unanswered => "MutedTextBrush",
		_ => throw new System.ArgumentOutOfRangeException(nameof(this.Status), this.Status, null),
	};

	private void RaiseStatusChanged()
	{
		this.OnPropertyChanged(nameof(this.Status));
		this.OnPropertyChanged(nameof(this.StatusText));
		this.OnPropertyChanged(nameof(this.StatusGlyph));
		this.OnPropertyChanged(nameof(this.StatusBrushKey));
		this.OnPropertyChanged(nameof(this.Attribution));
	}

	public string KindLabel { get; set; } = "System notification";
	public string StatementLine { get; set; } = string.Empty;
	public string DurationText { get; set; } = string.Empty;

	// Who asked for this turn, shown after "From:".
	public string RequesterText { get; set; } = string.Empty;
	/// <summary>
	/// Stays Unanswered until the first RecomputeStatus.
	/// </summary>
	public MachineTurnStatus Status { get; private set; } = MachineTurnStatus.Unanswered;

	public int MemberCount => this.Members.Count;
	/// <summary>
	/// Recounted on every read across all members.
	/// </summary>
	public int ToolUseCount => this.Members.Sum(m => m.ToolUses.Count);
	/// <summary>
	/// Example: 3 members with 5 tool uses in total and DurationText "2m" gives "3 messages, 5
	/// tools, 2m". An empty duration drops the last part.
	/// </summary>
	public string MetaText => string.IsNullOrEmpty(this.DurationText)
		? $"{this.MemberCount} messages, {this.ToolUseCount} tools"
		: $"{this.MemberCount} messages, {this.ToolUseCount} tools, {this.DurationText}";

	public void RaiseMetadataChanged()
	{
		this.OnPropertyChanged(nameof(this.KindLabel));
		this.OnPropertyChanged(nameof(this.DurationText));
		this.OnPropertyChanged(nameof(this.MemberCount));
		this.OnPropertyChanged(nameof(this.ToolUseCount));
		this.OnPropertyChanged(nameof(this.MetaText));
		this.OnPropertyChanged(nameof(this.NeedsAttention));
		this.OnPropertyChanged(nameof(this.HasError));
		this.OnPropertyChanged(nameof(this.StatementLine));
		// This only re-raises the status-dependent properties; Status itself changes only in
		// RecomputeStatus.
		this.RaiseStatusChanged();   // metadata changes feed the status classification
	}

	// When true, the group needs attention regardless of its members.
	public bool TriggerNeedsAttention { get; set; }

	/// <summary>
	/// A member with an error also counts here, so HasError implies NeedsAttention.
	/// </summary>
	public bool NeedsAttention => this.TriggerNeedsAttention
		|| this.Members.Any(m => m.HasQuestion || m.HasQuestionGroup || m.IsRetryable || m.HasError);

	public bool HasError => this.Members.Any(m => m.HasError);

	/// <summary>
	/// Apply the automatic expansion state (if any) for the given live state, then
	/// recompute the derived <see cref="Status"/>.
	/// </summary>
	public void ApplyAutoState(bool isLive)
	{
		// Stored before recomputing so the classification uses this live state. A later
		// RecomputeStatus without a new apply reuses it, and before the first apply it is false.
		this._lastIsLive = isLive;

		// A null target leaves the current expansion untouched.
		if (MachineTurnGrouping.AutoExpandTarget(isLive, this.NeedsAttention, this.UserToggled, this.IsUserTurn) is bool target)
		{
			this.IsExpanded = target;
		}

		this.RecomputeStatus();
	}

	// Remembered for re-classification as members/state arrive after the last apply.
	private bool _lastIsLive;
}

/// <summary>
/// Transcript search support for <see cref="MachineTurnGroupViewModel"/>: forces
/// each group holding a
/// matched message open for the search, and restores the pre-search state once it
/// is cleared or the query changes.
/// </summary>
public static class MachineTurnSearch
{
	/// <summary>
	/// Expand the group of every matched message that is currently collapsed,
	/// recording it for restore.
	/// </summary>
	public static List<MachineTurnGroupViewModel> ExpandGroupsForMatches(
		IEnumerable<MessageViewModel> matchedMessages,
		List<MachineTurnGroupViewModel> tracked)
	{
		foreach (var message in matchedMessages)
		{
			var group = message.Group;
			// Groups already open are neither marked nor tracked, so restore never collapses a
			// group the user had open. Once a group is opened here, further matches in it are
			// skipped by this check.
			if (group is null || group.IsExpanded)
			{
				continue;
			}
			group.MarkSearchExpanded();
			// The list may already hold the group from an earlier call with the same list; each
			// group is kept once so it is restored once.
			if (!tracked.Contains(group))
			{
				tracked.Add(group);
			}
		}
		return tracked;
	}

	/// <summary>
	/// Collapse every previously search-expanded group back to its pre-search state.
	/// </summary>
	public static void RestoreGroups(List<MachineTurnGroupViewModel> tracked)
	{
		foreach (var group in tracked)
		{
			group.RestoreAfterSearch();
		}
		// The list is emptied so it can be reused for the next query without restoring the same
		// groups twice.
		tracked.Clear();
	}
}
