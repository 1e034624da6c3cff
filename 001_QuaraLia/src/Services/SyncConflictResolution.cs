namespace QuaraLia.Services;
/// <summary>
/// AP review fix 5.A: what to do with the LOCAL writable profile when we
/// discover it lost the sync base-version race (a newer cloud base
/// arrived while we were applying). Decided by the Boss when local
/// changes exist; a cloud-only conflict keeps the old safe behaviour
/// (adopt the newer cloud base silently).
/// </summary>
public enum SyncConflictResolution
{
    /// <summary>Abort the first-use apply — the user decides later.</summary>
    Cancel,
    /// <summary>Overwrite the cloud profile with this Mac's changes.</summary>
    KeepLocal,
    /// <summary>Discard this Mac's changes — adopt the newer cloud profile.</summary>
    KeepCloud,
}
