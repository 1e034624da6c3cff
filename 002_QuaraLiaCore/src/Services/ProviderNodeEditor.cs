using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// Backs the provider body's home-machine picker.
///
/// Node roster = <see cref="IProfileNodeDirectory.GetNodesAsync"/>.
///
/// Pure logic where possible (unit-tested).
/// </summary>
public sealed class ProviderNodeEditor
{
    private readonly IProfileNodeDirectory? _directory;

    public ProviderNodeEditor(IProfileNodeDirectory? directory)
    {
        _directory = directory;
    }

    public bool DirectoryAvailable => _directory != null;

    /// <summary>All registered nodes, in Directory order. Empty when
    /// the Directory is absent or unreachable (the picker then shows a notice).</summary>
    public async Task<IReadOnlyList<ProfileNode>> LoadNodesAsync(CancellationToken ct = default)
    {
        if (_directory == null)
            return Array.Empty<ProfileNode>();
        // Every exception yields an empty roster instead of propagating, including cancellation
        // through ct.
        try
        {
            return await _directory.GetNodesAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Dead directory == empty roster; the GUI surfaces the notice.
            return Array.Empty<ProfileNode>();
        }
    }

    /// <summary>
    /// Resolves the submitted home-machine id. Outside node mode this
    /// returns <c>null</c> (→ self on parse); in node mode a blank/absent
    /// submission also resolves to self.
    /// </summary>
    public static string? ResolveMachineId(bool nodeMode, string? selectedMachineId)
    {
        // Whitespace-only counts as blank. Surrounding spaces are stripped, so " node-1 " resolves
        // to "node-1".
        if (!nodeMode || string.IsNullOrWhiteSpace(selectedMachineId))
            return null;
        return selectedMachineId.Trim();
    }
}
