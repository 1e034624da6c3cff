namespace QuaraLia.Core.Mesh;

/// <summary>The broker's verdict on POST /mesh/v1/machines/{id}/approve and .../reject.
/// <c>Ok=false</c> carries the verbatim error string from the broker in
/// <c>Error</c> — the most common one being <c>"machine_not_pending"</c>
/// (HTTP 409) when the target is already approved/rejected/revoked.</summary>
public sealed record MachineApprovalResult(bool Ok, string MachineId, string Error);
