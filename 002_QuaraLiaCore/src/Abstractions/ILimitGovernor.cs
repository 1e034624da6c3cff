/*
 * Tracks a usage-limit state and next reset time, and raises an event when the state changes.
 */
using System;
using System.Threading.Tasks;

namespace QuaraLia.Core.Abstractions
{
    public interface ILimitGovernor
    {
        LimitState State { get; }
        DateTime? NextResetUtc { get; }
        event Action<LimitState> OnLimitStateChanged;
        bool CanResume();
        Task RefreshAsync();
    }
}
