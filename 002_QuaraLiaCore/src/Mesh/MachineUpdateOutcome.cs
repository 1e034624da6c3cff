namespace QuaraLia.Core.Mesh;

/// <summary>Outcome of a machine's update check (see <see cref="Services.MachineUpdateResult"/>).</summary>
public enum MachineUpdateOutcome
{
    UpToDate,
    UpdateAvailable,
    /// <summary>The installer was launched; the node will restart.</summary>
    Updating,
    Updated,
    CheckFailed,
    NotSupported,
    NotAMacNode,
    Failed,
}
