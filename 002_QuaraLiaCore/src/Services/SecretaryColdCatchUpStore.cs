using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Per-chat cold catch-up rows for the secretary: a large backlog walked in slices, its target
/// and examined frontier, and the spans it passed over without reading (disclosed, never silent).
/// Persists to <c>cold-catchup.json</c> in the secretary folder through
/// <see cref="FileHelper.AtomicWrite"/>, serialized across processes by a
/// <see cref="CrossProcessStoreLock"/>; every change re-reads the file first and rolls back to the
/// disk truth when its write fails.
/// </summary>
public class SecretaryColdCatchUpStore
{
    private readonly string _path;
    private readonly CrossProcessStoreLock _storeLock;
    private readonly object _lock = new();
    private Dictionary<string, SecretaryColdCatchUpEntry> _entries = new(StringComparer.Ordinal);

    public SecretaryColdCatchUpStore(string? dirOverride = null)
    {
        Dir = dirOverride ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "secretary");
        _path = Path.Combine(Dir, "cold-catchup.json");
        _storeLock = new CrossProcessStoreLock(_path, "SECRETARY_COLD_CATCHUP", 5);
        lock (_lock)
        {
            FileHelper.SweepAbandonedTemps(_path);
            ReloadLocked();
        }
    }

    /// <summary>The secretary folder the store lives in.</summary>
    public string Dir { get; }

    /// <summary>True once the shared cross-process lock has latched unsynchronized for this process.</summary>
    public bool Unsynchronized => _storeLock.Unsynchronized;

    /// <summary>A copy of every chat's row.</summary>
    public IReadOnlyDictionary<string, SecretaryColdCatchUpEntry> GetAll()
    {
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            ReloadLocked();
            return _entries.ToDictionary(kv => kv.Key, kv => Copy(kv.Value), StringComparer.Ordinal);
        }
    }

    public SecretaryColdCatchUpEntry? TryGet(string chatId)
    {
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            ReloadLocked();
            return _entries.TryGetValue(chatId, out var e) ? Copy(e) : null;
        }
    }

    /// <summary>Starts (or continues) a walk toward <paramref name="maxSeq"/>; a running walk only raises its target.</summary>
    public bool Begin(string chatId, long maxSeq) => Mutate(chatId, e =>
    {
        e.TargetMaxSeq = e.InProgress ? Math.Max(e.TargetMaxSeq, maxSeq) : maxSeq;
        e.InProgress = true;
    });

    /// <summary>Moves the examined frontier forward (never back).</summary>
    public bool AdvanceExamined(string chatId, long toSeq) => Mutate(chatId, e =>
        e.ExaminedToSeq = Math.Max(e.ExaminedToSeq, toSeq));

    /// <summary>Discloses a span the walk passed over without reading it; the same span is recorded once.</summary>
    public bool RecordSkippedSpan(string chatId, long fromSeq, long toSeq, SecretaryColdSpanReason reason) => Mutate(chatId, e =>
    {
        if (!e.SkippedSpans.Any(s => s.FromSeq == fromSeq && s.ToSeq == toSeq && s.Reason == reason))
            e.SkippedSpans.Add(new SecretarySkippedSpan { FromSeq = fromSeq, ToSeq = toSeq, Reason = reason });
    });

    /// <summary>Records where an unfinished walk stopped, so the next pass resumes from there.</summary>
    public bool RecordDeferredFrontier(string chatId, long examinedToSeq, long targetMaxSeq) => Mutate(chatId, e =>
    {
        e.InProgress = true;
        e.ExaminedToSeq = examinedToSeq;
        e.TargetMaxSeq = targetMaxSeq;
    });

    /// <summary>Ends the walk; the row stays so its skipped spans are still reported.</summary>
    public bool Complete(string chatId) => Mutate(chatId, e => e.InProgress = false);

    /// <summary>
    /// Clears the pre-fix burned spans that a classified window <c>[fromSeq, toSeq]</c> overlaps:
    /// that material has now been read.
    /// </summary>
    public bool ClearPreFixSpanCovered(string chatId, long fromSeq, long toSeq) => Mutate(chatId, e =>
        e.SkippedSpans.RemoveAll(s => s.Reason == SecretaryColdSpanReason.PreFixSkipAdvanced
                                      && s.FromSeq <= toSeq && s.ToSeq >= fromSeq));

    /// <summary>
    /// The one-time pre-fix backfill: each chat whose cursor moved past material it never read gets
    /// a completed row disclosing <c>[1, cursor]</c> as a pre-fix burned span. A chat that already
    /// has a row absorbs the backfill. Returns whether the write reached disk and how many chats
    /// were seeded.
    /// </summary>
    public (bool Persisted, int Seeded) SeedPreFixBurnedSpans(IReadOnlyList<(string jid, long seq)> anchors)
    {
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            if (!ReloadLocked()) return (false, 0);
            var seeded = 0;
            foreach (var (chatId, seq) in anchors)
            {
                if (seq <= 0 || _entries.ContainsKey(chatId)) continue;
                _entries[chatId] = new SecretaryColdCatchUpEntry
                {
                    TargetMaxSeq = seq,
                    ExaminedToSeq = seq,
                    SkippedSpans = [new SecretarySkippedSpan { FromSeq = 1, ToSeq = seq, Reason = SecretaryColdSpanReason.PreFixSkipAdvanced }],
                };
                seeded++;
            }
            if (seeded == 0) return (true, 0);
            if (!PersistLocked())
            {
                ReloadLocked();
                return (false, 0);
            }
            return (true, seeded);
        }
    }

    internal bool Mutate(string chatId, Action<SecretaryColdCatchUpEntry> edit)
    {
        lock (_lock)
        {
            using var guard = _storeLock.Acquire();
            if (!ReloadLocked()) return false;
            if (!_entries.TryGetValue(chatId, out var entry))
                _entries[chatId] = entry = new SecretaryColdCatchUpEntry();
            edit(entry);
            if (PersistLocked()) return true;
            CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", $"write FAILED (rolled back to disk) chat={chatId}");
            _entries = new(StringComparer.Ordinal);
            ReloadLocked();
            return false;
        }
    }

    private static SecretaryColdCatchUpEntry Copy(SecretaryColdCatchUpEntry e) =>
        e with { SkippedSpans = e.SkippedSpans.Select(s => s with { }).ToList() };

    private bool PersistLocked()
    {
        try
        {
            FileHelper.AtomicWrite(_path, JsonSerializer.Serialize(_entries,
                SecretaryColdCatchUpJsonContext.Default.DictionaryStringSecretaryColdCatchUpEntry));
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", $"Save failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Re-reads the file. An absent file leaves the rows as they are; a corrupt one reads as empty;
    /// false only when the file exists but cannot be read.
    /// </summary>
    private bool ReloadLocked()
    {
        try
        {
            if (!File.Exists(_path)) return true;
            var json = File.ReadAllText(_path);
            try
            {
                var loaded = JsonSerializer.Deserialize(json,
                    SecretaryColdCatchUpJsonContext.Default.DictionaryStringSecretaryColdCatchUpEntry);
                _entries = new Dictionary<string, SecretaryColdCatchUpEntry>(loaded ?? new(), StringComparer.Ordinal);
            }
            catch (JsonException)
            {
                CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", "cold-catchup.json is corrupt — reading as empty");
                _entries = new(StringComparer.Ordinal);
            }
            return true;
        }
        catch (IOException ex)
        {
            CoreDiagnostics.Log("SECRETARY_COLD_CATCHUP", $"Read failed: {ex.Message}");
            return false;
        }
    }
}
