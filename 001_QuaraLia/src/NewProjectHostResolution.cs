using QuaraLia.Core.Mesh;

namespace QuaraLia;

/// <summary>
/// The host machine chosen for a new project when the person creates it; NewProjectDialog accepts
/// only a local one.
/// </summary>
public sealed record NewProjectHostResolution(HostMachineOption Chosen);
