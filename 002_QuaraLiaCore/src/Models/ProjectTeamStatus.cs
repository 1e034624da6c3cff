using QuaraLia.Core.Services;

namespace QuaraLia.Core.Models;

/// <summary>
/// Snapshot of the agent team for one project.
/// </summary>
public record ProjectTeamStatus(
    string ProjectPath,
    OrchestratorState State,
    IReadOnlyList<SessionHealthInfo> Health);
