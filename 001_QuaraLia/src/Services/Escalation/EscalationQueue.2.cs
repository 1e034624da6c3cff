using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using QuaraLia.Core.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.Services.Escalation;

/// <summary>
/// Persistent escalation queue: escalations/queue.json (whole file) and
/// escalations/decisions.jsonl (append-only). Events fire AFTER the persist completes.
/// 
/// Thread-safety: _ioGate (SemaphoreSlim(1,1)) serializes all async I/O (EnqueueAsync, DecideAsync, LoadAsync,
///   SaveAsync/SaveInternalAsync, ReloadAsync, GetDecisionsAsync/GetDecisionsInternalAsync) — only one async
///   operation at a time. _lock (object) guards the in-memory _packets list ONLY: it is always held briefly and
///   never across an await.
/// Persistence: queue.json is rewritten whole via JsonDefaults.Options. decisions.jsonl is append-only: a torn
///   last line is skipped on read (GetDecisionsInternalAsync skips JsonException lines).
/// Concurrency limit: MaxPendingPerIdentity rejects a new packet once the same Identity already has that many
///   Pending packets, checked under _lock in EnqueueAsync before the queue grows.
/// Events: OnEscalationAdded(packet) fires only after EnqueueAsync persisted successfully; OnDecisionMade(
///   decision) fires only after DecideAsync found+applied the packet; OnReloaded fires after ReloadAsync.
///   All events fire outside any lock.
/// </summary>
public sealed class EscalationQueue
{
    private readonly object _lock = new();
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private List<EscalationPacket> _packets = new();

    private readonly string _queuePath;
    private readonly string _decisionsPath;

    public event System.Action<EscalationPacket>? OnEscalationAdded;
    public event System.Action<EscalationDecision>? OnDecisionMade;
    public event System.Action? OnReloaded;

    // Maximum field lengths (2000 chars per field, 10KB for args)
    private const int MaxFieldLength = 2000;
    private const int MaxArgsLength = 10240;

    // Maximum pending packets per identity (DOS protection)
    public const int MaxPendingPerIdentity = 10;

    public EscalationQueue(string appDataDir)
    {
        var dir = System.IO.Path.Combine(appDataDir, "escalations");
        _queuePath = System.IO.Path.Combine(dir, "queue.json");
        _decisionsPath = System.IO.Path.Combine(dir, "decisions.jsonl");
    }

    public async Task LoadAsync()
    {
        await _ioGate.WaitAsync();
        try
        {
            if (System.IO.File.Exists(_queuePath))
            {
                var text = await System.IO.File.ReadAllTextAsync(_queuePath);
                List<EscalationPacket>? packets;

                try
                {
                    packets = System.Text.Json.JsonSerializer.Deserialize<List<EscalationPacket>>(text, JsonDefaults.ReadOptions);
                }
                catch (System.Text.Json.JsonException)
                {
                    packets = null;
                }

                lock (_lock)
                {
                    // An unreadable queue.json loads as an empty queue rather than failing, and
                    // the next save replaces the file.
                    _packets = packets ?? new List<EscalationPacket>();
                }

                // Fold decisions.jsonl into status so decisions written before a failed queue save persist on reload.
                var decisions = await GetDecisionsInternalAsync();
                // Only the newest decision per packet counts, since decisions.jsonl is read in
                // file order; a packet decided twice takes the status of its last line.
                var lastByPacket = decisions.GroupBy(d => d.PacketId)
                    .ToDictionary(g => g.Key, g => g.Last().Decision);

                var folded = false;
                lock (_lock)
                {
                    for (var i = 0; i < _packets.Count; i++)
                    {
                        // Only Pending packets are folded, so a status already saved in queue.json
                        // is never overwritten by the log.
                        if (_packets[i].Status == EscalationStatus.Pending && lastByPacket.TryGetValue(_packets[i].Id, out var dec))
                        {
                            _packets[i] = _packets[i] with { Status = dec };
                            folded = true;
                        }
                    }
                }
                // The queue file is rewritten only when a decision actually changed a status, so
                // an ordinary load does not touch the disk.
                if (folded)
                    await SaveInternalAsync();
            }
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Full reload: LoadAsync() then fires OnReloaded.
    /// </summary>
    public async Task ReloadAsync()
    {
        // LoadAsync takes and releases _ioGate itself, so the event below fires after the gate is
        // free.
        await LoadAsync();
        // OnReloaded fires even when queue.json is missing and nothing was loaded.
        OnReloaded?.Invoke();
    }

    public async Task SaveAsync()
    {
        await _ioGate.WaitAsync();
        try
        {
            await SaveInternalAsync();
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task SaveInternalAsync()
    {
        List<EscalationPacket> snapshot;
        lock (_lock)
        {
            // The copy lets serialization run outside _lock, since _lock is never held across an
            // await.
            snapshot = new List<EscalationPacket>(_packets);
        }

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_queuePath)!);
        var json = System.Text.Json.JsonSerializer.Serialize(snapshot, JsonDefaults.Options);
        await System.IO.File.WriteAllTextAsync(_queuePath, json);
    }

    public static (bool valid, string? error) ValidatePacket(EscalationPacket packet)
    {
        // Check required fields non-null
        if (string.IsNullOrWhiteSpace(packet.Action))
            return (false, "action is required");
        if (string.IsNullOrWhiteSpace(packet.WhyNeeded))
            return (false, "why_needed is required");
        if (string.IsNullOrWhiteSpace(packet.ExpectedEffect))
            return (false, "expected_effect is required");
        if (string.IsNullOrWhiteSpace(packet.WhatCouldGoWrong))
            return (false, "what_could_go_wrong is required");
        if (string.IsNullOrWhiteSpace(packet.WhatIChecked))
            return (false, "what_i_checked is required");
        if (string.IsNullOrWhiteSpace(packet.Identity))
            return (false, "identity is required");

        // Spoof-check: reject anonymous identity to prevent
        // forged escalations with no attribution
        if (packet.Identity == "anonymous")
            return (false, "identity must be explicitly set, not 'anonymous'");

        // Check field length limits
        if (packet.Action.Length > MaxFieldLength)
            return (false, $"action exceeds {MaxFieldLength} characters");
        if (packet.WhyNeeded.Length > MaxFieldLength)
            return (false, $"why_needed exceeds {MaxFieldLength} characters");
        if (packet.ExpectedEffect.Length > MaxFieldLength)
            return (false, $"expected_effect exceeds {MaxFieldLength} characters");
        if (packet.WhatCouldGoWrong.Length > MaxFieldLength)
            return (false, $"what_could_go_wrong exceeds {MaxFieldLength} characters");
        if (packet.WhatIChecked.Length > MaxFieldLength)
            return (false, $"what_i_checked exceeds {MaxFieldLength} characters");

        // Args is measured by its raw JSON text length, so 10240 characters is the limit and the
        // message reports it as 10KB.
        if (packet.Args is { } args && args.GetRawText().Length > MaxArgsLength)
            return (false, $"args exceeds {MaxArgsLength / 1024}KB");

        return (true, null);
    }

    public async Task<bool> EnqueueAsync(EscalationPacket packet)
    {
        // Validation runs before taking _ioGate, so invalid packets never wait on I/O.
        var (valid, error) = ValidatePacket(packet);
        if (!valid)
            return false;

        await _ioGate.WaitAsync();
        try
        {
            lock (_lock)
            {
                // Per-identity concurrency limit (DOS protection)
                var pendingForIdentity = _packets.Count(p => p.Identity == packet.Identity && p.Status == EscalationStatus.Pending);
                if (pendingForIdentity >= MaxPendingPerIdentity)
                    return false;

                _packets.Add(packet);
            }

            try
            {
                await SaveInternalAsync();
            }
            catch
            {
                // Remove from in-memory if disk write fails
                lock (_lock)
                {
                    // Undoing the Add keeps memory matching disk when the write fails; the event
                    // is never raised for such a packet.
                    _packets.Remove(packet);
                }
                throw; // Re-throw to let caller know
            }
        }
        finally
        {
            _ioGate.Release();
        }

        // Fire event after success, outside locks
        OnEscalationAdded?.Invoke(packet);
        return true;
    }

    public List<EscalationPacket> GetPending()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can iterate it while the queue changes.
            return _packets.Where(p => p.Status == EscalationStatus.Pending).ToList();
        }
    }

    public async Task<bool> DecideAsync(string packetId, EscalationDecision decision)
    {
        // A mismatched id would log a decision against a different packet than the one whose
        // status changes.
        if (decision.PacketId != packetId)
            throw new System.ArgumentException("decision.PacketId must match packetId");

        // Pending is not a decision; passing it is refused before any I/O.
        if (decision.Decision == EscalationStatus.Pending)
            return false;

        await _ioGate.WaitAsync();
        try
        {
            // Guard: verify packet exists before writing decision
            lock (_lock)
            {
                var packetExists = _packets.FindIndex(p => p.Id == packetId);
                // Deciding an unknown or already-decided packet returns false without writing
                // anything, so each packet gets at most one log line through this path.
                if (packetExists < 0 || _packets[packetExists].Status != EscalationStatus.Pending)
                    return false;
            }

            // The decision is appended before queue.json is saved, so if the save fails the log
            // still holds it and LoadAsync folds it back in on reload.
            await AppendDecisionInternalAsync(decision);

            lock (_lock)
            {
                // The index is looked up again because the list may have been replaced or
                // reordered while the append awaited.
                var index = _packets.FindIndex(p => p.Id == packetId);
                if (index >= 0)
                    _packets[index] = _packets[index] with { Status = decision.Decision };
            }

            await SaveInternalAsync();
        }
        finally
        {
            _ioGate.Release();
        }

        OnDecisionMade?.Invoke(decision);
        return true;
    }

    public async Task<List<EscalationDecision>> GetDecisionsAsync()
    {
        await _ioGate.WaitAsync();
        try
        {
            return await GetDecisionsInternalAsync();
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task<List<EscalationDecision>> GetDecisionsInternalAsync()
    {
        if (!System.IO.File.Exists(_decisionsPath))
            return new List<EscalationDecision>();

        var decisions = new List<EscalationDecision>();
        var lines = await System.IO.File.ReadAllLinesAsync(_decisionsPath);
        foreach (var line in lines)
        {
            // Blank lines, such as one left after the trailing newline, are skipped without a
            // parse attempt.
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                var decision = System.Text.Json.JsonSerializer.Deserialize<EscalationDecision>(line, JsonDefaults.ReadOptions);
                if (decision is not null)
                    decisions.Add(decision);
            }
            catch (System.Text.Json.JsonException)
            {
                // Skip malformed line (torn last write)
                continue;
            }
        }
        return decisions;
    }

    public async Task<int> GetRubberStampStatsAsync()
    {
        // Rubber-stamp metric: count decisions where Accepted but ViewedRiskField=false
        var decisions = await GetDecisionsAsync();
        // Reads through GetDecisionsAsync, so it waits on _ioGate; it must not be called from code
        // already holding the gate or it deadlocks.
        return decisions.Count(d => d.Decision == EscalationStatus.Accepted && !d.ViewedRiskField);
    }

    private async Task AppendDecisionInternalAsync(EscalationDecision decision)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_decisionsPath)!);
        // Compact options keep each decision on one line, which the line-by-line reader depends
        // on; the trailing newline ends the record.
        var json = System.Text.Json.JsonSerializer.Serialize(decision, JsonDefaults.CompactOptions) + "\n";
        await System.IO.File.AppendAllTextAsync(_decisionsPath, json);
    }
}
