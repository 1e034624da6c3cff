using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Owns the Secretary standing per-chat attention-trigger records: what the human asked the
/// secretary to keep an eye on for that chat, in the human's own words. The record is plain data — an
/// <see cref="SecretaryStandingInstruction.InstructionText"/> the entity reads as its brief —
/// plus whether it's on (<see cref="SecretaryStandingInstruction.Enabled"/>),
/// the bare pause over the instruction itself (<see cref="SecretaryStandingInstruction.Paused"/>,
/// distinct from the enabled bit — the same instruction text survives a pause),
/// and how often the due-time scan is willing to fire it
/// (<see cref="SecretaryStandingInstruction.IntervalMinutes"/>). The store decides nothing: it
/// only records, reads and persists.
///
/// <para><see cref="SecretaryStandingInstruction.ProjectPath"/> is carried on the record so it
/// knows its own project directory, and the pass-state fields (last pass/post times, last outcome,
/// activity marker, posts this hour) are kept here so each pass's outcome is recorded.</para>
/// </summary>
public class SecretaryStandingInstructionStore
{
    // Re-read from disk under the store's monitor before any mutation and always return copies.
    // Standing instructions persist as secretary/standing-instructions.json, and several hosts
    // may share that store across processes.
    //
    // The in-process `lock (_lock)` serializes one host; the cross-process store lock is also held
    // for the whole reload → mutate → persist cycle so another host can't write in between.

    // Longest instruction text accepted; the rejection message interpolates the same number the
    // comparison uses.
    private const int MaxInstructionTextLength = 8000;

    /// <summary>
    /// Used only when no directory override is given; static readonly, so it is computed once per
    /// process and shared by every store instance.
    /// </summary>
    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");

    private readonly string _dir;
    private readonly string _path;
    private readonly CrossProcessStoreLock _storeLock;
    private readonly object _lock = new();

    // Keyed by chat id exactly as the caller supplies it.
    private Dictionary<string, SecretaryStandingInstruction> _instructions = new(StringComparer.Ordinal);

    public SecretaryStandingInstructionStore(string? dirOverride = null)
    {
        _dir = dirOverride ?? DefaultDir;
        _path = Path.Combine(_dir, "standing-instructions.json");
        // Several hosts may share secretary/standing-instructions.json.
        _storeLock = new CrossProcessStoreLock(_path, "SECRETARY_STANDING");
        // Reads the file once so the map reflects disk before the first call. The reload result is
        // ignored here. After a failed read the map stays empty until a later call reloads.
        Load();
    }

    /// <summary>True when the process-wide lock couldn't be opened — see <see cref="CrossProcessStoreLock.Unsynchronized"/>.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>The standing instruction for <paramref name="chatId"/>, or <c>null</c> when none is configured.</summary>
    public virtual SecretaryStandingInstruction? Get(string chatId)
    {
        // Get, SetFlag, Remove and RecordPass treat a malformed id as "not found" without taking
        // either lock; only SetInstruction throws for it.
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            return null;
        lock (_lock)
        {
            // Lock order everywhere is the in-process monitor first, then the cross-process lock.
            // The using releases the cross-process lock before the monitor is left.
            using var _ = _storeLock.Acquire();
            // The reload result is not checked. If the reload fails, the answer comes from the
            // last map successfully loaded.
            ReloadLocked();
            return _instructions.TryGetValue(chatId, out var rec) ? Copy(rec) : null;
        }
    }

    /// <summary>Every standing instruction, in no guaranteed order — the due-time scan does not depend on it.</summary>
    public virtual IReadOnlyList<SecretaryStandingInstruction> ListAll()
    {
        lock (_lock)
        {
            using var _ = _storeLock.Acquire();
            ReloadLocked();
            // Every record is copied so callers can never alter the store's own instances.
            return _instructions.Values.Select(Copy).ToList();
        }
    }

    /// <summary>
    /// Create or replace the standing instruction for <paramref name="chatId"/> with new text and
    /// a new cap. A new record starts enabled and unpaused; on replace the enabled bit, pause state
    /// and last-pass state are left untouched.
    ///
    /// <para>Returns a detached copy. One instruction per chat: replacing the brief outright, not
    /// appending one more trigger alongside it.</para>
    /// </summary>
    public SecretaryStandingInstruction SetInstruction(string chatId, string projectPath, string text, int intervalMinutes)
    {
        // Checked before the pattern so a null id gets this message instead of the
        // ArgumentNullException that Regex.IsMatch throws on null.
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ArgumentException("chatId must not be null or whitespace.", nameof(chatId));
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            throw new ArgumentException($"chatId '{chatId}' is not a valid chat id.", nameof(chatId));
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Instruction text must not be null or whitespace.", nameof(text));
        // Length counts UTF-16 code units, so 8000 passes and 8001 is rejected.
        if (text.Length > MaxInstructionTextLength)
            throw new ArgumentException($"Instruction text must be at most {MaxInstructionTextLength} characters.", nameof(text));
        // Zero and negative intervals are rejected; there is no upper bound.
        if (intervalMinutes < 1)
            throw new ArgumentException("intervalMinutes must be at least 1.", nameof(intervalMinutes));

        lock (_lock)
        {
            using var _ = _storeLock.Acquire();
            // A failed reload must not be persisted over: it could clobber every other record
            // with just the new/updated one.
            if (!ReloadLocked())
                throw new IOException("Standing-instructions store is unavailable; instruction was not saved.");

            // One timestamp for the whole call, so a new record has CreatedAtUtc equal to
            // UpdatedAtUtc.
            var now = DateTime.UtcNow;
            SecretaryStandingInstruction result;
            // On replace, the existing instance is edited in place. ChatId, CreatedAtUtc, Enabled,
            // Paused and every pass field are kept.
            if (_instructions.TryGetValue(chatId, out var existing))
            {
                existing.InstructionText = text;
                // A null project path is stored as an empty string.
                existing.ProjectPath = projectPath ?? "";
                existing.IntervalMinutes = intervalMinutes;
                existing.UpdatedAtUtc = now;
                result = existing;
            }
            else
            {
                result = new SecretaryStandingInstruction
                {
                    ChatId = chatId,
                    ProjectPath = projectPath ?? "",
                    InstructionText = text,
                    Enabled = true,
                    Paused = false,
                    IntervalMinutes = intervalMinutes,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                };
                _instructions[chatId] = result;
            }
            // The whole map is serialized, so each write replaces the file with a full snapshot.
            var json = SerializeLocked();
            if (!PersistJson(json))
            {
                // Returning an un-persisted copy would acknowledge an entry no other host (or this
                // one, after restart) will ever see, so throw. The in-memory mutation has to come
                // back off too.
                DiscardUnpersistedMutationLocked();
                throw new IOException("Failed to persist standing instruction.");
            }
            return Copy(result);
        }
    }

    /// <summary>Turns the named chat's standing watch on or off — a chat with no record returns <c>false</c>.</summary>
    public virtual bool SetEnabled(string chatId, bool enabled) =>
        SetFlag(chatId, r => r.Enabled = enabled);

    /// <summary>
    /// Pause or resume the bare trigger over the named chat's standing brief without destroying
    /// the instruction, deliberately a different bit than <see cref="SetEnabled"/>: resuming re-arms
    /// exactly the instruction last written, pausing parks it without erasing it. A chat with no
    /// record returns <c>false</c>.
    /// </summary>
    public virtual bool SetPaused(string chatId, bool paused) =>
        SetFlag(chatId, r => r.Paused = paused);

    private bool SetFlag(string chatId, Action<SecretaryStandingInstruction> mutate)
    {
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            return false;
        lock (_lock)
        {
            using var _ = _storeLock.Acquire();
            // A failed reload against a present file must not pave over another writer's newer
            // instructions.
            if (!ReloadLocked())
                return false;
            if (!_instructions.TryGetValue(chatId, out var record))
                return false;
            mutate(record);
            // Bumped even when the flag already had the requested value; such a call still
            // rewrites the file.
            record.UpdatedAtUtc = DateTime.UtcNow;
            var json = SerializeLocked();
            if (!PersistJson(json))
            {
                // Revert the in-memory change so later reads don't see a write that never landed.
                DiscardUnpersistedMutationLocked();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Remove the named chat's standing instruction entirely — its brief, its enabled bit, its pass
    /// history — returns <c>false</c>, writing nothing, when nothing was configured.
    /// </summary>
    public bool Remove(string chatId)
    {
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            return false;
        lock (_lock)
        {
            using var _ = _storeLock.Acquire();
            // Same removal-vs-clobber concern as SetFlag.
            if (!ReloadLocked())
                return false;
            // An absent chat returns false before anything is serialized, so the file is not
            // touched.
            if (!_instructions.Remove(chatId))
                return false;
            var json = SerializeLocked();
            if (!PersistJson(json))
            {
                // Same revert as SetFlag.
                DiscardUnpersistedMutationLocked();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Record the outcome of one due time for <paramref name="chatId"/>. <paramref name="posted"/> =
    /// whether the pass actually wrote the standing request into that chat: when true, also the
    /// last-post time and the rolling one-hour post counter, which persists across restarts — the
    /// window rolls lazily here, it needs no background timer of its own.
    /// <paramref name="activityMarker"/> replaces the stored marker as given, <c>null</c> included
    /// (see <see cref="SecretaryStandingInstruction.LastActivityMarker"/>).
    /// </summary>
    public virtual bool RecordPass(string chatId, DateTime whenUtc, string outcome, bool posted, long? activityMarker)
    {
        if (!Validation.ChatIdPattern.IsMatch(chatId))
            return false;
        lock (_lock)
        {
            using var _ = _storeLock.Acquire();
            // Returning false on a failed reload surfaces the failure to the caller and leaves the
            // store's file untouched.
            if (!ReloadLocked())
                return false;
            if (!_instructions.TryGetValue(chatId, out var record))
                return false;
            // Stamped with the caller's clock, not DateTime.UtcNow, so the hour window follows the
            // times the caller passes.
            record.LastPassAtUtc = whenUtc;
            record.LastOutcome = outcome;
            record.LastActivityMarker = activityMarker;
            if (posted)
            {
                record.LastPostAtUtc = whenUtc;
                // Roll the window when it's empty or old, otherwise count this post into it.
                if (record.PostsHourStartedAtUtc is null || whenUtc - record.PostsHourStartedAtUtc.Value >= TimeSpan.FromHours(1))
                {
                    record.PostsHourStartedAtUtc = whenUtc;
                    record.PostsThisHour = 1;
                }
                else
                {
                    // The store only counts posts; no limit on PostsThisHour is applied here.
                    record.PostsThisHour++;
                }
            }
            var json = SerializeLocked();
            if (!PersistJson(json))
            {
                // A lost pass row is surfaced to the caller.
                DiscardUnpersistedMutationLocked();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Shallow copy of a standing-instruction record with its own
    /// <see cref="SecretaryStandingInstruction.Extra"/> dictionary, so a caller mutating its copy
    /// can't reach back into the store's instance.
    /// </summary>
    private static SecretaryStandingInstruction Copy(SecretaryStandingInstruction r) =>
        r with { Extra = r.Extra is null ? null : new Dictionary<string, JsonElement>(r.Extra) };

    /// <summary>
    /// Revert the in-memory <c>_instructions</c> back to what the on-disk file last held when a
    /// persist write failed. Missing file ⇒ empty dictionary (the mutation was the sole content).
    /// When the re-read fails too, the dictionary is emptied as well.
    /// </summary>
    private void DiscardUnpersistedMutationLocked()
    {
        // Checked first because ReloadLocked keeps the in-memory map when the file is missing,
        // which would keep the failed mutation.
        if (!File.Exists(_path))
        {
            _instructions = new Dictionary<string, SecretaryStandingInstruction>(StringComparer.Ordinal);
            return;
        }
        if (!ReloadLocked())
        {
            _instructions = new Dictionary<string, SecretaryStandingInstruction>(StringComparer.Ordinal);
        }
    }

    private void Load()
    {
        lock (_lock)
        {
            // Runs once per instance, before the first read and outside the cross-process lock.
            FileHelper.SweepAbandonedTemps(_path);
            ReloadLocked();
        }
    }

    private string SerializeLocked() =>
        JsonSerializer.Serialize(_instructions, SecretaryStandingInstructionJsonContext.Default.DictionaryStringSecretaryStandingInstruction);

    /// <summary>
    /// Any exception from the write is logged and reported as false; every caller then reverts its
    /// in-memory change.
    /// </summary>
    private bool PersistJson(string json)
    {
        try
        {
            FileHelper.AtomicWrite(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_STANDING", $"Save failed: {ex.Message}");
            return false;
        }
    }

    private bool ReloadLocked()
    {
        // At most two reads, with a single 100 ms pause between them.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // A missing file leaves the in-memory map as it stands.
                if (!File.Exists(_path))
                    return true;

                var json = File.ReadAllText(_path);
                var loaded = JsonSerializer.Deserialize(
                    json,
                    SecretaryStandingInstructionJsonContext.Default.DictionaryStringSecretaryStandingInstruction);
                // A JSON null root yields an empty map. Otherwise the entries are copied into a
                // dictionary with the same ordinal comparer as the field initializer.
                _instructions = loaded is null
                    ? new Dictionary<string, SecretaryStandingInstruction>(StringComparer.Ordinal)
                    : new Dictionary<string, SecretaryStandingInstruction>(loaded, StringComparer.Ordinal);
                return true;
            }
            // Only IOException / UnauthorizedAccessException count as transient.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A transient failure such as a sharing violation is not corruption. Retry once
                // with a short backoff, then fail closed without taking a backup and without
                // touching _instructions.
                if (attempt == 0) { Thread.Sleep(100); continue; }
                CoreDiagnostics.Log("SECRETARY_STANDING", $"Reload unavailable (transient, no backup taken): {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Unreadable content: keep a copy aside and start from an empty map.
                CoreDiagnostics.Log("SECRETARY_STANDING", $"Load failed: {ex.Message}");
                try
                {
                    var corruptBackup = _path + ".corrupt";
                    // overwrite: true keeps only the most recent unreadable file.
                    File.Copy(_path, corruptBackup, overwrite: true);
                    CoreDiagnostics.Log("SECRETARY_STANDING", $"Corrupt file backed up to {corruptBackup}");
                }
                catch { /* best-effort */ }
                // Reported as success, so the caller's next persist writes the new map over the
                // unreadable file.
                _instructions = new Dictionary<string, SecretaryStandingInstruction>(StringComparer.Ordinal);
                return true;
            }
        }
        return false;
    }
}
