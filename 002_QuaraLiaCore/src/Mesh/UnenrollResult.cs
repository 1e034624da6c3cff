namespace QuaraLia.Core.Mesh;

/// <summary>The broker's verdict on POST /mesh/v1/unenroll.
/// <c>Dropped=false</c> means the broker did NOT drop the link — either
/// the request was rejected (<c>Ok=false, Error=...</c>) or the broker
/// returned a non-throwing 2xx with <c>dropped=false</c>. Caller-side
/// reason is surfaced via <c>Error</c>.</summary>
public sealed record UnenrollResult(bool Ok, string MachineId, bool Dropped, string Error);
