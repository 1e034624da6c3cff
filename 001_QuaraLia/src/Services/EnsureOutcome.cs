namespace QuaraLia.Services;

/// <summary>What an attempt to make sure the headless daemon runs ended in.</summary>
public enum EnsureOutcome
{
    AlreadyRunning,
    Spawned,
    SpawnedNotReady,
    ExeMissing,
    Failed
}
