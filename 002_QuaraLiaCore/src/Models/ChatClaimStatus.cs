using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Holder details persisted alongside a chat claim, for the "held by {host} since
/// {time}" toast. Named distinctly from the File Cabinet's <see cref="Services.FilePin"/>
/// (a different record domain) so the two never silently diverge on shape — this is
/// the chat-owner payload <see cref="ChatClaimStatus.Holder"/> exposes.
/// </summary>
public sealed class ChatClaimHolder
{
    /// <summary>
    /// Defaults to empty rather than null, so a holder read without a machine id never matches a
    /// real id by accident.
    /// </summary>
    public string MachineId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public DateTime AcquiredAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public long AgeSeconds { get; set; }
}

/// <summary>
/// What the new-chat toast reads at session start.
/// Three states: free (no Holder, no others), held by someone else (Holder set,
/// HeldByMe false), held by us (HeldByMe true). The other-open-somewhere fact is
/// reported separately via <see cref="OtherOpenMachines"/> rather than overloading
/// Holder, so the toast's two messages stay mechanically distinct.
/// </summary>
public sealed class ChatClaimStatus
{
    /// <summary>
    /// Non-null when SOME machine currently holds a non-expired claim (us or another).
    /// Null when free or expired — no live owner.
    /// </summary>
    public ChatClaimHolder? Holder { get; set; }

    /// <summary>True when the holding machine id equals <see cref="ShareSync.MachineId"/>.</summary>
    public bool HeldByMe { get; set; }

    /// <summary>
    /// Other machines holding an IN-PROGRESS session of this chat but without
    /// having claimed it (or whose claim has expired and not been reacquired).
    /// List order = ShareSync's file-listing order for determinism in tests.
    /// Never null — assigning null yields an empty list.
    /// </summary>
    public IReadOnlyList<string> OtherOpenMachines
    {
        get => _otherOpenMachines;
        // This setter also runs when the JSON holds null for the key, so deserialized instances
        // keep the never-null rule. It stores the given list itself, not a copy.
        set => _otherOpenMachines = value ?? Array.Empty<string>();
    }

    /// <summary>
    /// True when the per-machine remote listing call FAILED for at least one
    /// device, so together with a local session present this read is undecidable
    /// — <see cref="ChatClaimService.TryAcquireAsync"/> must not contend it.
    /// Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool Degraded { get; set; }

    /// <summary>
    /// Initialized here so a freshly constructed status reports no other machines, not null.
    /// </summary>
    private IReadOnlyList<string> _otherOpenMachines = Array.Empty<string>();
}
