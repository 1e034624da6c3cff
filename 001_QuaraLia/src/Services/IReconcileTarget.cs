namespace QuaraLia.Services;

/// <summary>A chat session that can re-read its stored (canonical) history (GuiReconcileCoordinator).</summary>
public interface IReconcileTarget
{
    Task ReconcileFromCanonAsync();
}
