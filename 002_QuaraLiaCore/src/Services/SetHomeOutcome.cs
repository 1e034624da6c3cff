namespace QuaraLia.Core.Services;

/// <summary>The outcome of setting a project's home.</summary>
public enum SetHomeOutcome { Ok, Unchanged, RefusedConflict, RefusedUnknown }
