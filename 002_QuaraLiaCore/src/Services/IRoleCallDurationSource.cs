namespace QuaraLia.Core.Services;

/// <summary>How long a role's recent calls on one machine and model took, within a look-back window.</summary>
public interface IRoleCallDurationSource
{
    IReadOnlyList<TimeSpan> RecentDurations(string machineId, string model, DateTime nowUtc, TimeSpan window);
}
