using System.Text.Json;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// An entry in the known-projects registry. The registry holds every project a user has ever
/// registered — across every filter preset — so switching presets never forgets a project.
/// </summary>
/// <param name="Name">Display name shown in the project selector — the directory basename at registration.</param>
/// <param name="Path">Absolute path to the project. The stable identity of the entry — no Guid.</param>
/// <param name="GitRemoteUrl">The <c>origin</c> remote, shown as a tooltip in the Manage Projects dialog.</param>
public record KnownProject(string Name, string Path, string? GitRemoteUrl);

/// <summary>
/// The verdict on whether an optional activation script can run itself — its first content-safety
/// gate (deploy script article §"The safety gate"). When <see cref="IsSafe"/> is false the script is
/// never executed.
/// </summary>
/// <param name="IsSafe">True when the script passed every check and carries no external reference.</param>
/// <param name="Reasons">Human-readable triggers that failed the script — each names a check, never script content.</param>
/// <param name="ExternalReferences">Any reference naming an artifact outside the project folder, captured verbatim.</param>
public record DeployScriptSafetyResult(
    bool IsSafe,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> ExternalReferences);
