namespace QuaraLia.Core.Services;

/// <summary>
/// What a worker did with a reserved-budget release grant: it had nothing parked, it spent the
/// unit and started the parked work, or it spent the unit without work to start.
/// </summary>
public enum ReservedBudgetReleaseOutcome { NothingParked, SpentAndStarted, TokenSpentNoWork }
