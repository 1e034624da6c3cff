/*
 * Keeps a list of escalation packets in memory, saves it to queue.json under the escalations
 * folder, and appends each decision as one JSON line to decisions.jsonl. Two locks work together:
 * _ioGate allows one file operation or read-modify-write sequence at a time, while _lock guards
 * only the list, so GetPending can read without waiting on disk I/O. If queue.json cannot be
 * parsed, _loadFailed stops all saves so the file is not overwritten; EnqueueAsync and DecideAsync
 * first try to re-read it. Changes are made in memory, then saved, and undone if the save throws;
 * events fire only after the gate is released.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.Services.Escalation;

public sealed class EscalationQueue
{
    private readonly string _queuePath;
    private readonly string _decisionsPath;
    /// <summary>
    /// Held only for short in-memory reads and writes of _packets, never across an await.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// A SemaphoreSlim of one slot is not reentrant, so code already holding it must call the
    /// Core/Internal variants rather than the public methods.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private List<EscalationPacket> _packets = new();
    /// <summary>
    /// Set when queue.json exists but fails to parse; SaveInternalAsync refuses to run while it is
    /// true.
    /// </summary>
    private bool _loadFailed;

    public event Action<EscalationPacket>? OnEscalationAdded;
    public event Action<EscalationDecision>? OnDecisionMade;
    public event Action? OnReloaded;

    private const int MaxFieldLength = 2000;
    private const int MaxArgsLength = 10 * 1024;
    /// <summary>
    /// Only Pending packets with the same Identity count; with 10 pending, an 11th is rejected
    /// until one of them is decided.
    /// </summary>
    public const int MaxPendingPerIdentity = 10;

    public EscalationQueue(string appDataDir)
    {
        var escalationsDir = Path.Combine(appDataDir, "escalations");
        _queuePath = Path.Combine(escalationsDir, "queue.json");
        _decisionsPath = Path.Combine(escalationsDir, "decisions.jsonl");
    }

    public async Task LoadAsync()
    {
        await _ioGate.WaitAsync();
        try
        {
            await LoadCoreAsync();
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task LoadCoreAsync()
    {
        // A missing file means an empty queue and also clears an earlier failure.
        if (!File.Exists(_queuePath))
        {
            lock (_lock) { _packets = new List<EscalationPacket>(); }
            _loadFailed = false;
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_queuePath);
            var packets = JsonSerializer.Deserialize<List<EscalationPacket>>(json, JsonDefaults.ReadOptions);
            // The deserializer returns null for a file containing the JSON literal null, which is
            // treated as an empty list.
            lock (_lock) { _packets = packets ?? new List<EscalationPacket>(); }
            _loadFailed = false;
        }
        catch (JsonException ex)
        {
            // Only parse errors are caught here; an I/O error from the read reaches the caller. In
            // both cases the list keeps whatever it held before.
            DiagnosticLogger.Log("ESCALATION", $"Failed to load queue.json; saves disabled until a successful reload. {ex.Message}");
            _loadFailed = true;
        }
    }

    public async Task ReloadAsync()
    {
        await LoadAsync();
        // Raised after LoadAsync has released the gate.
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

    /// <summary>
    /// Runs inside a caller's gate and does not take it itself.
    /// </summary>
    private async Task TryRecoverIfLoadFailedAsync()
    {
        if (!_loadFailed) return;
        await LoadCoreAsync();
        if (!_loadFailed)
            DiagnosticLogger.Log("ESCALATION", "queue.json re-read succeeded — saves re-enabled.");
    }

    private async Task SaveInternalAsync()
    {
        if (_loadFailed)
            throw new InvalidOperationException("queue.json failed to load; refusing to overwrite it. Reload the escalation queue first.");
        List<EscalationPacket> snapshot;
        lock (_lock)
        {
            // The list is copied under the lock so serialization and the write happen outside it.
            snapshot = new List<EscalationPacket>(_packets);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
        var json = JsonSerializer.Serialize(snapshot, JsonDefaults.Options);
        await Task.Run(() => FileHelper.AtomicWrite(_queuePath, json));
    }

    /// <summary>
    /// Checks run in a fixed order and return the first failure: required fields, then the literal
    /// "anonymous" identity (exact, case-sensitive match), then field lengths, then args size.
    /// </summary>
    public static (bool valid, string? error) ValidatePacket(EscalationPacket packet)
    {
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
        if (packet.Identity == "anonymous")
            return (false, "identity must be explicitly set, not 'anonymous'");

        if (packet.Action.Length > MaxFieldLength)
            return (false, "action exceeds 2000 characters");
        if (packet.WhyNeeded.Length > MaxFieldLength)
            return (false, "why_needed exceeds 2000 characters");
        if (packet.ExpectedEffect.Length > MaxFieldLength)
            return (false, "expected_effect exceeds 2000 characters");
        if (packet.WhatCouldGoWrong.Length > MaxFieldLength)
            return (false, "what_could_go_wrong exceeds 2000 characters");
        if (packet.WhatIChecked.Length > MaxFieldLength)
            return (false, "what_i_checked exceeds 2000 characters");

        // Args are measured as the length of their raw JSON text in characters, limited to 10 *
        // 1024 = 10240.
        if (packet.Args.HasValue && packet.Args.Value.GetRawText().Length > MaxArgsLength)
            return (false, "args exceeds 10KB");

        return (true, null);
    }

    public async Task<bool> EnqueueAsync(EscalationPacket packet)
    {
        // The error text is dropped; callers of EnqueueAsync only learn that it returned false.
        var (valid, _) = ValidatePacket(packet);
        if (!valid)
            return false;

        await _ioGate.WaitAsync();
        try
        {
            await TryRecoverIfLoadFailedAsync();

            lock (_lock)
            {
                var pendingCount = _packets.Count(p => p.Identity == packet.Identity && p.Status == EscalationStatus.Pending);
                if (pendingCount >= MaxPendingPerIdentity)
                    return false;

                // Added before saving so that the snapshot taken in SaveInternalAsync includes it.
                _packets.Add(packet);
            }

            try
            {
                await SaveInternalAsync();
            }
            catch
            {
                // Undoes the add so memory matches the file that failed to update, then rethrows.
                lock (_lock) { _packets.Remove(packet); }
                throw;
            }
        }
        finally
        {
            _ioGate.Release();
        }

        // Raised after the gate is released, so a handler that calls back into a gated method does
        // not wait on itself.
        OnEscalationAdded?.Invoke(packet);
        return true;
    }

    public List<EscalationPacket> GetPending()
    {
        lock (_lock)
        {
            // Returns a new list, so callers can enumerate it while the queue changes.
            return _packets.Where(p => p.Status == EscalationStatus.Pending).ToList();
        }
    }

    public async Task<bool> DecideAsync(string packetId, EscalationDecision decision)
    {
        // A mismatched id throws, while an unknown packet or a non-final status only returns
        // false.
        if (decision.PacketId != packetId)
            throw new ArgumentException("decision.PacketId must match packetId");

        if (decision.Decision is not (EscalationStatus.Accepted or EscalationStatus.Refused or EscalationStatus.Cancelled))
            return false;

        await _ioGate.WaitAsync();
        try
        {
            await TryRecoverIfLoadFailedAsync();

            EscalationPacket? snapshot;
            lock (_lock)
            {
                var idx = _packets.FindIndex(p => p.Id == packetId);
                // A packet can be decided only once; an already decided packet returns false.
                if (idx < 0 || _packets[idx].Status != EscalationStatus.Pending)
                    return false;
                // Records are replaced with copies rather than changed in place, so this reference
                // still holds the original Pending state.
                snapshot = _packets[idx];
            }

            // The log line is written before the status change and the save; the catch below
            // restores only the in-memory packet.
            await AppendDecisionInternalAsync(decision);

            lock (_lock)
            {
                // The index is looked up again because the lock was released across the await.
                var idx = _packets.FindIndex(p => p.Id == packetId);
                if (idx >= 0)
                {
                    _packets[idx] = _packets[idx] with { Status = decision.Decision };
                }
            }

            try
            {
                await SaveInternalAsync();
            }
            catch
            {
                lock (_lock)
                {
                    var idx = _packets.FindIndex(p => p.Id == packetId);
                    if (idx >= 0)
                        _packets[idx] = snapshot!;
                }
                throw;
            }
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

    /// <summary>
    /// A missing file gives an empty list; blank lines and lines that fail to parse are skipped, so
    /// one corrupt line does not hide the rest.
    /// </summary>
    private async Task<List<EscalationDecision>> GetDecisionsInternalAsync()
    {
        if (!File.Exists(_decisionsPath))
            return new List<EscalationDecision>();

        var decisions = new List<EscalationDecision>();
        var lines = await File.ReadAllLinesAsync(_decisionsPath);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var decision = JsonSerializer.Deserialize<EscalationDecision>(line, JsonDefaults.ReadOptions);
                if (decision != null)
                    decisions.Add(decision);
            }
            catch (JsonException) { }
        }
        return decisions;
    }

    public async Task<int> GetRubberStampStatsAsync()
    {
        var decisions = await GetDecisionsAsync();
        // Counts accepted decisions where ViewedRiskField is false; for 3 acceptances, one with
        // the field viewed, the result is 2. The whole log is read on every call.
        return decisions.Count(d => d.Decision == EscalationStatus.Accepted && !d.ViewedRiskField);
    }

    private async Task AppendDecisionInternalAsync(EscalationDecision decision)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_decisionsPath)!);
        // Compact serialization plus a newline keeps one decision per line, which is what the
        // line-by-line reader expects.
        var json = JsonSerializer.Serialize(decision, JsonDefaults.CompactOptions) + "\n";
        await File.AppendAllTextAsync(_decisionsPath, json);
    }
}
