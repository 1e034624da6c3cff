using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// The one-time pre-fix backfill: at the first launch AFTER the cold-catch-up
/// durable-fetch fix, reconstruct the [pre-mirror-cursor, cold-span-start) range that the broken
/// mirror cursor (which the mirror had advanced over WITHOUT fetching its content) left silently
/// BURNED on every existing installation — the watermark counted it as settled, but nothing
/// closed it.
///
/// Inputs — ALL already on disk: the subscription cursors (the anchor side of each burned range)
/// and the EXISTING cold-gap store — genuine messages inside a backfilled range CONTINUE their
/// existing attempt, they are NEVER reset.
///
/// Invariants:
/// - ONE artifact per source chat — an existing cold-span (re-seeded or genuinely missing) absorbs
///   the backfill.
/// - The backfilled range is INCLUSIVE of the message AT the pre-mirror cursor (the mark binds
///   CONTENT, not position) and EXCLUSIVE of the cold-span's own message 1, which owns its inbound
///   separately.
/// - Attempt-1 identity — synthesized deliveryUid = the same deterministic synthetic-jid identity
///   ("{jid}:{seq}"); spanId = the exact "{jid}@attempt1" that a genuine appended cold row of the
///   range would carry (reconcile/starvation identity is unchanged).
/// - Stable across N launches — pending dedups by attempt id, the journal latest-entry-per-id
///   replays, last-wins store.
/// - Marker written on disk ONLY after the write provably reached disk — the store's reload
///   verification AND post-write durability (inherited from SeedPreFixBurnedSpans) are both
///   required; a write that never reaches disk leaves NO marker and the backfill retries on the
///   next launch.
///
/// Spawn-time, boot-path-free and fire-and-forget — same contract as
/// SecretaryColdCatchUpStarvationBootstrap: an append-time try-lock could lose to the running
/// mirror that already exists on every upgraded installation.
/// </summary>
public static class SecretaryColdCatchUpBackfill
{
    /// <summary>
    /// The file's existence alone marks completion, and it is written empty. Renaming it makes
    /// every installation run the backfill again.
    /// </summary>
    private const string MarkerFileName = "cold-catchup-backfill.v1.done";

    public static void Run(string secretaryDir)
    {
        Run(new SecretaryCursorStore(secretaryDir), new SecretaryColdCatchUpStore(secretaryDir), secretaryDir);
    }

    /// <summary>
    /// Taking the stores as arguments lets callers supply their own instances instead of building
    /// them from secretaryDir.
    /// </summary>
    public static void Run(SecretaryCursorStore cursors, SecretaryColdCatchUpStore cold, string secretaryDir)
    {
        // Nothing may escape a fire-and-forget run. Any failure before the marker is written is
        // logged and leaves no marker, so the next launch retries.
        try
        {
            var marker = Path.Combine(secretaryDir, MarkerFileName);
            if (File.Exists(marker))
                return; // already converged on a disk-proven write in a prior launch — no-op forever

            // Cursors at 0 or below are skipped, so a chat with no advanced cursor contributes no
            // anchor.
            var anchors = cursors.GetAllCursors()
                .Where(kv => kv.Value > 0)
                .Select(kv => (jid: kv.Key, seq: kv.Value))
                .ToList();
            // Seeding must come before the marker. A marker written first would end the retries
            // even if the spans never reached disk.
            var (persisted, seeded) = cold.SeedPreFixBurnedSpans(anchors);
            if (!persisted)
            {
                // Write could not be positively proven on disk — DO NOT write the marker; the
                // backfill retries on the next launch.
                CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", "pre-fix backfill did not reach disk — marker NOT written, will retry on the next launch.");
                return;
            }
            Directory.CreateDirectory(secretaryDir);
            try
            {
                // With CreateNew, only one launch can create the marker. Any other launch gets an
                // IOException here instead of overwriting it.
                using (new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                }
                CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", $"pre-fix backfill complete — {seeded} burned span(s) seeded, marker written.");
            }
            catch (IOException)
            {
                // Lost the race to a parallel launch — it wrote it. Either way the backfill is done.
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the run is treated as not done.
            CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", "pre-fix backfill skipped (error): " + ex.Message);
        }
    }

    /// <summary>
    /// The default secretary dir for the long-running Hub process.
    /// </summary>
    public static readonly string DefaultSecretaryDir =
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");
}
