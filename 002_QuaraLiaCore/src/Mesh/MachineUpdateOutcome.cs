namespace QuaraLia.Core.Mesh;

public enum MachineUpdateOutcome
{
    AlreadyCurrent,
    UpdateAvailable,
    UpdateStarted,
    CheckFailed,
    NotSupported
}
