using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// Adapts the headless host's nullable services governor (the provider may return <c>null</c>) to the
/// non-nullable services limit governor. <b>null provider ⇒ safe stand-in</b>: both gate checks return a
/// <c>"reserved-budget-governor-absent"</c> result, utilizations read as 100, ceilings read as 0, and
/// <see cref="ParkedWindow"/> reads <see cref="LimitState.Ok"/>. Keeps the provider dynamic —
/// late-bound governors resolve per call.
/// </summary>
internal sealed class NullableReservedBudgetGovernorAdapter : QuaraLia.Core.Services.ILimitGovernor
{
    private readonly Func<QuaraLia.Core.Services.ILimitGovernor?> _live;

    public NullableReservedBudgetGovernorAdapter(Func<QuaraLia.Core.Services.ILimitGovernor?> live)
    {
        _live = live ?? throw new ArgumentNullException(nameof(live));
    }

    /// <summary>
    /// With no governor, utilization reads 100 and ceilings read 0. Together they describe a budget
    /// that is fully used, with no room left.
    /// </summary>
    public double SessionUtilization => _live()?.SessionUtilization ?? 100d;
    public double WeeklyUtilization => _live()?.WeeklyUtilization ?? 100d;
    public int SessionCeiling => _live()?.SessionCeiling ?? 0;
    public int WeeklyCeiling => _live()?.WeeklyCeiling ?? 0;

    /// <summary>
    /// Reports Normal without a governor, even though utilization reads 100 above.
    /// </summary>
    public LimitState ParkedWindow() => _live()?.ParkedWindow() ?? LimitState.Ok;

    public LimitGateResult CheckThresholdGate() =>
        _live()?.CheckThresholdGate() ?? new LimitGateResult(true, "reserved-budget-governor-absent", null);

    public LimitGateResult CheckGate(TokenUsageRecordType type) =>
        _live()?.CheckGate(type) ?? new LimitGateResult(true, "reserved-budget-governor-absent", null);
}
