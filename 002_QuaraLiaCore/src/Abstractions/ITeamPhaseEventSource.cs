/*
 * Raises an event with two strings and a status when a team phase completes.
 */
using QuaraLia.Core.Models;
namespace QuaraLia.Core.Abstractions;

public interface ITeamPhaseEventSource
{
    event Action<string, string, PhaseStatus> OnPhaseCompleted;
}
