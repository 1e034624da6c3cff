using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

/// <summary>
/// Inert <see cref="IOrchestrationHub"/>. It never starts orchestration:
/// <see cref="State"/> stays <c>Idle</c>, <see cref="ActiveItems"/> stays empty,
/// every command is ignored and <see cref="OnChanged"/> is never raised.
/// </summary>
public sealed class PlaceholderOrchestrationHub : IOrchestrationHub
{
    /// <summary>
    /// A shared empty array, so no instance allocates its own list.
    /// </summary>
    public IReadOnlyList<HubWorkItem> ActiveItems { get; } = Array.Empty<HubWorkItem>();
    public HubState State => HubState.Idle;
    public bool PausedForLimit => false;
    public DateTime? NextResetUtc => null;
    /// <summary>
    /// Empty accessors discard every subscription, so no handler is stored and this hub keeps no
    /// subscriber alive.
    /// </summary>
    public event Action? OnChanged { add { } remove { } }

    public void Run() { }
    public void SoftPause() { }
    public void CancelPause() { }
    public void HardPause() { }
    public void Resume() { }
    public void Wake() { }
    public void CancelItem(string itemId) { }
}
