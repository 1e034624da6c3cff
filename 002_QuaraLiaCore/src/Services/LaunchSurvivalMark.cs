namespace QuaraLia.Core.Services;

/// <summary>Outcome of stamping a launch-history row as survived or bounced.</summary>
public enum LaunchSurvivalMark
{
    /// <summary>The stamp was written.</summary>
    Persisted,
    /// <summary>No row has that launch id (evicted from the ring or never written).</summary>
    RecordMissing,
    /// <summary>The file could not be read or written safely; the stamp may be retried.</summary>
    NotPersisted,
}
