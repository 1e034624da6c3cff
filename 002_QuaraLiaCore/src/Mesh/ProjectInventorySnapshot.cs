namespace QuaraLia.Core.Mesh;

/// <summary>
/// One scan of the node's project root: the projects found one level under
/// <see cref="ScannedRoot"/>, and a note when the scan found nothing or could not run.
/// </summary>
public sealed record ProjectInventorySnapshot(
    IReadOnlyList<MeshProjectDescriptor> Projects,
    string? ScannedRoot,
    string? Note);
