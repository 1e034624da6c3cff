namespace QuaraLia.Core.Models;

/// <summary>
/// Activity attributed to one machine, as the daemon reports it from its own vantage.
/// </summary>
public record MachineActivityGroup(
    string MachineId,           // identity token of the machine
    string DisplayName,         // human-readable label
    bool Reachable,             // false when the machine couldn't be scanned
    IReadOnlyList<ActivityItem> Items);
