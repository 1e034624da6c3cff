using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services;

/// <summary>
/// No-op <see cref="IOrchestrationHub"/>. Reports an empty hub with no pause and no reset time;
/// dispose-free so a singleton registration needs no lifetime wiring.
/// </summary>
public sealed class PlaceholderOrchestrationHub : IOrchestrationHub
{
    /// <summary>
    /// This is one shared empty array, so the list never changes.
    /// </summary>
    public IReadOnlyList<HubWorkItem> ActiveItems { get; } = Array.Empty<HubWorkItem>();

    public HubState State => HubState.Running;
    public bool PausedForLimit => false;
    public DateTime? NextResetUtc => null;

    /// <summary>
    /// The accessors discard handlers. Subscribers are never stored or called.
    /// </summary>
    public event Action? OnChanged { add { } remove { } }

    public void Run() { }
    public void SoftPause() { }
    public void CancelPause() { }
    public void HardPause() { }
    public void Resume() { }
    public void CancelItem(string itemId) { }
}
