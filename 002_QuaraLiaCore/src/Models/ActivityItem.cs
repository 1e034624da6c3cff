namespace QuaraLia.Core.Models;

/// <summary>
/// A single agent activity row displayed beneath a user/machine card.
/// </summary>
/// <param name="Kind">Activity source — currently only <see cref="ActivityKind.Claude"/>.</param>
/// <param name="Label">Human-readable label (e.g. "Claude — refactor UserAccountsViewModel").</param>
/// <param name="SessionId">Optional Claude session ID; opaque to the UI.</param>
/// <param name="HostMachineId">
/// 'Local' for the local process, or <see cref="MachineAccount.MachineId"/> for a remote agent.
/// </param>
public record ActivityItem(
  ActivityKind Kind,
  string Label,
  string? SessionId,
  string? HostMachineId)
{
  /// <summary>
  /// <c>true</c> when a non-Claude row had to fall back to "Claude" on the wire.
  /// Used only for diagnostics.
  /// </summary>
  public bool FellBackToClaude { get; init; }
}
