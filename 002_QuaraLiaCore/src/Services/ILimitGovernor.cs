using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pre-flight budget governor for all unattended AI session starts.
/// Resolves global ceilings and category budget caps into a gate decision.
/// </summary>
public interface ILimitGovernor
{
    /// <summary>
    /// Utilization is compared against the integer ceilings below when gating.
    /// </summary>
    double SessionUtilization { get; }
    double WeeklyUtilization { get; }

    int SessionCeiling { get; }
    int WeeklyCeiling { get; }

    /// <summary>Inline threshold gate used before a chat turn is spawned.</summary>
    LimitGateResult CheckThresholdGate();

    /// <summary>Pre-flight gate covering both kill switches AND category budget caps.</summary>
    LimitGateResult CheckGate(TokenUsageRecordType type);

    /// <summary>Normative parked-window policy snapshot evaluated under adaptive reserves.</summary>
    LimitState ParkedWindow();
}
