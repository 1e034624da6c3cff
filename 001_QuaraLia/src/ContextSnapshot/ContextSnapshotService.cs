namespace QuaraLia.ContextSnapshot;

/// <summary>
/// The per-process context-snapshot service that the tab host hands to every tab and chat
/// (ChatSessionServices.ContextSnapshot). No caller reads anything from it yet.
/// </summary>
public sealed class ContextSnapshotService
{
}
