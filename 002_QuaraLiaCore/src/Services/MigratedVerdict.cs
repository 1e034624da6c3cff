namespace QuaraLia.Core.Services;

/// <summary>Whether a migrated remnant (<c>*.dat.migrated</c>) is fully replaced by the chat's live store.</summary>
public enum MigratedVerdict
{
    /// <summary>The live chat loads whole and holds every message of the remnant: the remnant may go.</summary>
    Matched,
    /// <summary>The live chat lacks messages the remnant has.</summary>
    Mismatched,
    /// <summary>The remnant or the live chat could not be read.</summary>
    Unreadable,
}
