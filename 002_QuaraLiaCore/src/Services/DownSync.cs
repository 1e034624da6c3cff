namespace QuaraLia.Core.Services;

/// <summary>
/// Outcome of applying pulled BACKLOG.md content to a repo's working files: the
/// per-file outcome for the backlog and the archive, plus an optional failure
/// message for each file's sidecar.
/// </summary>
public sealed record DownSyncApplyResult(
    DownSyncFileOutcome Backlog,
    DownSyncFileOutcome Archive,
    string? BacklogSidecarFailure = null,
    string? ArchiveSidecarFailure = null);

/// <summary>
/// Summary of one pruned BACKLOG.md sidecar: its stamp, the number of entries it
/// holds and its size in bytes.
/// </summary>
public sealed record PrunedSidecarInfo(string Stamp, int Count, long ByteSize);

/// <summary>
/// Outcome of restoring previously-pruned entries from a pruned sidecar into the
/// main backlog and the archive.
/// </summary>
/// <param name="Stamp">The sidecar that was restored (null when none was selected).</param>
/// <param name="Written">True when the restore wrote any newly-restored entries.</param>
/// <param name="RestoredRequested">Number of entries requested for restore.</param>
public sealed record RestorePrunedSidecarResult(
  string? Stamp,
  bool Written,
  int RestoredRequested,
  int RestoredSurvivingNextPrune,
  int WillBeCutNextPrune,
  int OriginSkipped,
  int LiveIdSkipped,
  int DuplicateIdSkipped,
  long ArchiveBytesAfter,
  bool ExceedsMaxArchiveRawBytes,
  string? RefusalReason,
  IReadOnlyDictionary<string, CutReason>? CutBy);
