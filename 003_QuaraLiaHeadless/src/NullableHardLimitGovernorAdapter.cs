using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// Adapts the headless host's nullable <see cref="ILimitGovernor"/> (the provider may return <c>null</c>)
/// to the core non-nullable interface. A <c>null</c> governor reads as a safe stand-in: state=Normal,
/// <c>NextResetUtc=null</c>, <c>CanResume=false</c>, refresh no-op.
///
/// <para>Keeps the provider dynamic — a late-bound governor is resolved per call, not captured once at
/// construction.</para>
/// </summary>
internal sealed class NullableHardLimitGovernorAdapter : QuaraLia.Core.Abstractions.ILimitGovernor
{
    private readonly Func<ILimitGovernor?> _live;

    public NullableHardLimitGovernorAdapter(Func<ILimitGovernor?> live)
    {
        _live = live ?? throw new ArgumentNullException(nameof(live));
    }

    /// <summary>
    /// Each member calls _live() afresh, so two reads in a row may see different governors, or
    /// none.
    /// </summary>
    public LimitState State => _live()?.State ?? LimitState.Ok;
    public DateTime? NextResetUtc => _live()?.NextResetUtc;

    /// <summary>The adapter never raises this event; subscribe/unsubscribe are no-ops.</summary>
    public event Action<LimitState>? OnLimitStateChanged { add { } remove { } }

    /// <summary>
    /// With no governor, resuming is always refused.
    /// </summary>
    public bool CanResume() => _live()?.CanResume() ?? false;

    /// <summary>
    /// With no governor, refresh completes at once without doing anything.
    /// </summary>
    public Task RefreshAsync() => _live()?.RefreshAsync() ?? Task.CompletedTask;
}
