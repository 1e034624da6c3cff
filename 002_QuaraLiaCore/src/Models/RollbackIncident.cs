/*
 * Rollback record: the failed version, start time, list of attempted items, and two boolean flags.
 */
namespace QuaraLia.Core.Models;

public class RollbackIncident
{
    public string FailedVersion { get; set; } = "";

    public DateTime StartedUtc { get; set; }

    public List<string> Attempted { get; set; } = [];

    public bool UserDeclined { get; set; }

    public bool ReinstallNoticeShown { get; set; }
}
