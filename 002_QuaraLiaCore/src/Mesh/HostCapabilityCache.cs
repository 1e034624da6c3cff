using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Which hosts actually run a chat-capable headless. Shared by the Settings machine picker and the
/// send-side machine resolver, so there is one source of truth.
///
/// Reachable is not chat-capable: a headless host can be online with no chat runner. The answer
/// comes from <c>machine.describe</c>, whose <c>capabilities</c> list must contain "chat".
///
/// Each host is asked ONCE per connection presence, the moment it is first seen online. The local
/// machine is never probed. A probe that times out records no answer, so the host stays unanswered
/// and is re-tried on a later refresh. Offline hosts and a disabled cache carry no flag. The
/// per-presence generation drops a straggler answer from a connection that has since dropped.
/// </summary>
public sealed class HostCapabilityCache : IDisposable
{
    readonly IMeshClientChannel _mesh;
    readonly Func<bool> _isEnabled;
    readonly Func<string> _selfMachineId;
    int _disposed;

    public HostCapabilityCache(
        IMeshClientChannel mesh,
        Func<bool>? isEnabled = null,
        Func<string>? selfMachineId = null)
    {
        _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
        // Null means probing is always enabled.
        _isEnabled = isEnabled;
        // The probe set is every online host, so this MUST name the local machine — otherwise the
        // host would be asked about itself, which a headless cannot even answer.
        _selfMachineId = selfMachineId ?? (() => _mesh.LocalMachineId);
        // The subscription is removed in Dispose.
        _mesh.MachinesChanged += OnMachinesChanged;
    }

    /// <summary>Fires when a host's probe answer changes.</summary>
    public event Action? CapabilityChanged;

    /// <summary>Probe answers per online host. A host that leaves is forgotten, so a reconnect is
    /// probed again.</summary>
    readonly ConcurrentDictionary<string, ProbeResult> _probed = new(StringComparer.Ordinal);
    /// <summary>
    /// _inFlight and the generation and timeout maps are touched only under _gate. _probed is
    /// concurrent because the getters read it without the lock.
    /// </summary>
    readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    readonly object _gate = new();

    /// <summary>Hosts whose probe has already timed out this connection presence, so the timeout is
    /// logged once per presence rather than on every refresh. Cleared when the host leaves.</summary>
    readonly HashSet<string> _timedOut = new(StringComparer.Ordinal);

    /// <summary>Which machines were online at the last refresh. A host missing from the next refresh
    /// has its presence generation raised.</summary>
    HashSet<string> _lastOnline = new(StringComparer.Ordinal);

    /// <summary>Which connection presence each host id is on. Raised on the DEPARTING side (see
    /// <see cref="Refresh"/>), so a probe started in an earlier presence cannot commit its answer.</summary>
    readonly Dictionary<string, long> _presenceGenerations = new(StringComparer.Ordinal);

    /// <summary>True when <paramref name="machineId"/> has finished a probe this presence and runs a
    /// chat-capable headless.</summary>
    public bool HasChat(string? machineId) => ChatCapability(machineId) == true;

    /// <summary>The probe's exact answer: <c>true</c>/<c>false</c> once this host has answered this
    /// presence, <c>null</c> while it has not.</summary>
    public bool? ChatCapability(string? machineId)
        => string.IsNullOrEmpty(machineId) || !_probed.TryGetValue(machineId, out var result)
            ? (bool?)null : result.Chat;

    /// <summary>The headless version this host reported, or null while it has not answered.</summary>
    public string? ReportedVersion(string? machineId)
        => !string.IsNullOrEmpty(machineId) && _probed.TryGetValue(machineId, out var result)
            ? result.Version : null;

    /// <summary>The probe's state for this presence as one read: the chat answer, the reported
    /// version and the usage readings.</summary>
    public void GetProbe(
        string? machineId,
        out bool? chatCapability,
        out string? reportedVersion,
        out bool usageObserved,
        out double usageSession,
        out double usageWeekly,
        out double usageDaily)
    {
        // One struct read gives all out values from the same committed answer, never a mix of two.
        if (!string.IsNullOrEmpty(machineId) && _probed.TryGetValue(machineId, out var result))
        {
            chatCapability = result.Chat;
            reportedVersion = result.Version;
            usageObserved = result.UsageObserved;
            usageSession = result.UsageSession;
            usageWeekly = result.UsageWeekly;
            usageDaily = result.UsageDaily;
        }
        else
        {
            chatCapability = null;
            reportedVersion = null;
            usageObserved = false;
            usageSession = usageWeekly = usageDaily = 0.0;
        }
    }

    /// <summary>Called on the mesh's roster-changed signal. Probes hosts seen for the first time this
    /// presence; forgets those that left so a reconnect is re-probed rather than trusted. Offline hosts carry
    /// no flag at all: there is nothing to claim, and nothing that could go stale.</summary>
    public void Refresh()
    {
        // After Dispose, a late roster signal does nothing.
        if (Volatile.Read(ref _disposed) != 0) return;

        // The roster bookkeeping happens under `_gate`; the probes themselves are started outside it.
        HashSet<string> online = new(StringComparer.Ordinal);
        IReadOnlyList<MeshMachineInfo> roster;
        lock (_gate)
        {
            // The roster is read once, and the same snapshot drives the probe loop below, so
            // forgetting hosts and probing them agree on who is online.
            roster = _mesh.Machines;
            foreach (var m in roster)
                if (m.Online && !string.IsNullOrEmpty(m.MachineId)) online.Add(m.MachineId);

            // A host that LEFT is presence-gone from this instant, not from its next appearance, so
            // a straggler answer already on the wire is dropped. A host that returns before the next
            // refresh is no longer departing at that one, so a quick reconnect is not penalised.
            foreach (var id in _lastOnline)
                if (!online.Contains(id))
                    _presenceGenerations[id] = GenerationOf(id) + 1;
            // This must come after the departure loop, which compares against the previous set.
            // With last {A, B} and now {A}, B's generation goes from 0 to 1, and a probe B started
            // at 0 can no longer commit.
            _lastOnline = online;

            // Forget the known answer, including its usage readings, when a host leaves.
            foreach (var id in _probed.Keys)
                if (!online.Contains(id))
                    _probed.TryRemove(id, out _);

            // Flags belong to a presence, so a departed host's timeout flag must not silence its
            // next presence.
            _timedOut.RemoveWhere(id => !online.Contains(id));
        }

        // Probing is gated by the enable switch and needs the local machine id; the local machine
        // itself is never probed.
        bool wanted;
        // A throwing enable check counts as disabled. Departure bookkeeping above has already run,
        // so answers are still dropped.
        try { wanted = _isEnabled is null || _isEnabled(); } catch { wanted = false; }
        if (!wanted) return;

        string? localId;
        // Without a local id, the local machine could not be excluded, so nothing is probed.
        try { localId = _selfMachineId(); } catch { localId = null; }
        if (string.IsNullOrEmpty(localId)) return;

        foreach (var m in roster)
        {
            if (!m.Online || string.IsNullOrEmpty(m.MachineId)) continue;
            if (string.Equals(m.MachineId, localId, StringComparison.Ordinal)) continue;
            var id = m.MachineId;
            // Claim the probe under the lock (cheap), then release it BEFORE the probe's await, so a
            // probe completion is never blocked for a round-trip.
            lock (_gate) { if (!_inFlight.Add(id)) continue; }
            // Start the probe with no SynchronizationContext so its continuations run on the thread
            // pool instead of being posted back to a UI thread.
            var captured = System.Threading.SynchronizationContext.Current;
            // The caller's context is restored in finally, so the caller's own code runs
            // unaffected.
            if (captured is not null) System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // The task is discarded. ProbeAsync catches and logs its own failures, including a
            // throwing handler, so nothing is left unobserved.
            try { _ = ProbeAsync(id); }
            finally { if (captured is not null) System.Threading.SynchronizationContext.SetSynchronizationContext(captured); }
        }
    }

    /// <summary>
    /// Refresh takes the gate and may start many probes, so it runs on the thread pool instead of
    /// the thread raising MachinesChanged. Nothing awaits it, so failures are logged here.
    /// </summary>
    void OnMachinesChanged()
        => System.Threading.Tasks.Task.Run(() =>
        {
            try { Refresh(); }
            catch (Exception ex)
            {
                QuaraLia.Core.CoreDiagnostics.Log(
                    "HOST_CAPS", $"Refresh on MachinesChanged threw: {ex.GetType().Name}: {ex.Message}");
            }
        });

    /// <summary>The presence generation a host id is currently on (0 before its first presence-loss).
    /// Caller holds <c>_gate</c>.</summary>
    long GenerationOf(string machineId) => _presenceGenerations.TryGetValue(machineId, out var g) ? g : 0;

    bool IsOnline(string machineId)
    {
        foreach (var m in _mesh.Machines)
            if (m.Online && string.Equals(m.MachineId, machineId, StringComparison.Ordinal)) return true;
        return false;
    }

    async Task ProbeAsync(string machineId)
    {
        ProbeResult? before = null;
        try
        {
            // This is the answer before this probe, kept only so the finally block can tell
            // whether anything changed.
            before = _probed.TryGetValue(machineId, out var prior) ? prior : (ProbeResult?)null;
            long generation;
            // Presence generation, captured with the claim, so an answer from a presence that has
            // since ended is dropped.
            lock (_gate) generation = GenerationOf(machineId);

            MeshResultFrame result;
            try
            {
                result = await _mesh.SendCommandAsync(
                    "machine.describe", machineId, null, ProbeTimeout, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (TimeoutException)
            {
                // The flag is cleared by a later successful answer or by the host leaving, so a
                // new presence logs its first timeout again.
                lock (_gate) if (_timedOut.Add(machineId))
                    QuaraLia.Core.CoreDiagnostics.Log("HOST_CAPS",
                        $"machine.describe timed out after {ProbeTimeout.TotalSeconds:0}s for '{machineId}'; " +
                        "its row stays 'checking capabilities'. Silent while this repeats.");

                return;
            }
            catch (InvalidOperationException) { return; }

            // A describe answer with Ok false records nothing, so the host stays unanswered (null)
            // rather than being marked not chat-capable.
            if (result.Ok && IsOnline(machineId))
            {
                bool stillLive;
                lock (_gate)
                {
                    _timedOut.Remove(machineId);
                    // The generation captured at the probe's start must still be current.
                    // Otherwise the host left, and possibly returned, while describe was on the
                    // wire.
                    stillLive = GenerationOf(machineId) == generation;
                }

                // Usage is a SEPARATE round-trip (`usage.get`), made only while the presence is still
                // current. A usage failure simply leaves observed=false; the chat answer still stands.
                var usageObserved = false; double usageSession = 0, usageWeekly = 0, usageDaily = 0;
                if (stillLive)
                {
                    try
                    {
                        var u = await _mesh.SendCommandAsync(
                            "usage.get", machineId, null, ProbeTimeout, _cts.Token).ConfigureAwait(false);
                        // All three fractions must parse. If only some are present, usage stays
                        // unobserved with zero readings.
                        if (u.Ok && TryReadUsageTriple(u.Data, out var us, out var uw, out var ud))
                        {
                            usageObserved = true;
                            usageSession = us; usageWeekly = uw; usageDaily = ud;
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (ObjectDisposedException) { }
                    catch (TimeoutException) { }
                    catch (InvalidOperationException) { }
                    catch (System.IO.IOException) { }
                    catch (System.Net.WebSockets.WebSocketException) { }
                }

                // Generation and online are checked again because the usage round-trip may span a
                // departure. An answer from an ended presence is dropped even after describe
                // succeeded.
                lock (_gate)
                    if (GenerationOf(machineId) == generation && IsOnline(machineId))
                        _probed[machineId] = new ProbeResult(
                            HasChatCapability(result.Data), ReadHeadlessVersion(result.Data),
                            usageObserved, usageSession, usageWeekly, usageDaily);
            }
        }
        catch (Exception ex)
        {
            QuaraLia.Core.CoreDiagnostics.Log("HOST_CAPS", $"machine.describe failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Releasing the claim lets the next refresh start a new probe for this host. It
            // happens in finally, so a throwing probe cannot block the host forever.
            lock (_gate) _inFlight.Remove(machineId);
            // Raise only when the answer actually changed (a re-probe storm would otherwise redraw
            // on identical data).
            var after = _probed.TryGetValue(machineId, out var now) ? now : (ProbeResult?)null;
            // A host going from no answer to any answer raises, even when that answer is "no
            // chat". Two usage readings with the same verdict, such as both not exhausted, do not
            // raise.
            if (!SameSignal(after, before))
                try { CapabilityChanged?.Invoke(); }
                catch (Exception ex)
                {
                    QuaraLia.Core.CoreDiagnostics.Log("HOST_CAPS", $"CapabilityChanged handler threw: {ex.GetType().Name}: {ex.Message}");
                }
        }
    }

    /// <summary>True when the <c>machine.describe</c> answer's <c>capabilities</c> list contains
    /// "chat".</summary>
    static bool HasChatCapability(object? data)
    {
        // A malformed or capability-less answer reads as false, meaning answered but not
        // chat-capable, not as unanswered.
        if (data is not JsonElement e || e.ValueKind != JsonValueKind.Object) return false;
        if (!e.TryGetProperty("capabilities", out var caps) || caps.ValueKind != JsonValueKind.Array) return false;
        foreach (var c in caps.EnumerateArray())
            if (c.ValueKind == JsonValueKind.String
                && string.Equals(c.GetString(), "chat", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>The host's reported headless version, normalised so a malformed or missing field reads
    /// as absent.</summary>
    static string? ReadHeadlessVersion(object? data)
    {
        if (data is not JsonElement e || e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty("headlessVersion", out var v) || v.ValueKind != JsonValueKind.String) return null;
        return HeadlessVersion.Normalize(v.GetString());
    }

    /// <summary>Reads the three usage utilisations from the <c>usage.get</c> answer. False as soon as
    /// any of the three is missing or not a number — the caller then leaves its usage snapshot
    /// unobserved.</summary>
    static bool TryReadUsageTriple(object? data, out double session, out double weekly, out double daily)
    {
        session = weekly = daily = 0.0;
        if (data is not JsonElement e || e.ValueKind != JsonValueKind.Object) return false;
        return TryReadDouble(e, "sessionUtilization", out session)
            && TryReadDouble(e, "weeklyUtilization", out weekly)
            && TryReadDouble(e, "dailyUtilization", out daily);
    }

    static bool TryReadDouble(JsonElement el, string name, out double value)
    {
        value = 0.0;
        return el.TryGetProperty(name, out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out value);
    }

    /// <summary>True when a probe moved neither the chat answer, the version, nor the usage verdict.
    /// A usage change raises on its own, so an exhaustion on an already chat-capable host is not
    /// missed.</summary>
    static bool SameSignal(ProbeResult? a, ProbeResult? b)
    {
        // Both absent counts as the same. One absent and one present always differs, so gaining or
        // losing an answer raises.
        if (a is null || b is null) return a is null && b is null;
        // Two host-supplied readings; ONE verdict applied to each.
        var first = a.Value;
        var second = b.Value;
        return first.Chat == second.Chat
            && string.Equals(first.Version, second.Version, StringComparison.Ordinal)
            && SameUsageVerdict(
                HostMachinePolicy.ClassifyUsage(first.UsageObserved, first.UsageSession, first.UsageWeekly, first.UsageDaily),
                HostMachinePolicy.ClassifyUsage(second.UsageObserved, second.UsageSession, second.UsageWeekly, second.UsageDaily));
    }

    static bool SameUsageVerdict(HostMachineUsage a, HostMachineUsage b)
    {
        // A null verdict matches only another null verdict.
        if (a is null || b is null) return a is null && b is null;

        // The window is compared only while exhausted. Two non-exhausted verdicts match whatever
        // their window values hold.
        return a.IsExhausted == b.IsExhausted
            && (!a.IsExhausted || a.ExhaustedWindow == b.ExhaustedWindow);
    }

    static bool IsBelowVersionFloor(string? version) => HostMachinePolicy.IsBelowHostFloor(version);

    /// <summary>
    /// This limit applies to each round-trip, so describe plus usage can hold a probe for up to
    /// 60s.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    readonly CancellationTokenSource _cts = new();
    public void Dispose()
    {
        // Only the first call proceeds. Cancelling the token ends in-flight probes through
        // OperationCanceledException without recording an answer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _mesh.MachinesChanged -= OnMachinesChanged; } catch { }
        try { _cts.Cancel(); } catch { }
    }

    /// <summary>
    /// One host's probe outcome as one unit: the chat answer, the version and the usage readings,
    /// so a read never sees a half-committed answer.
    /// </summary>
    readonly record struct ProbeResult(
        bool Chat,
        string? Version,
        bool UsageObserved,
        double UsageSession,
        double UsageWeekly,
        double UsageDaily);
}

/// <summary>
/// A usage verdict for a host: whether its reserve is exhausted, and in which window.
/// </summary>
public sealed record HostMachineUsage
{
    /// <summary>The host's reserve is exhausted.</summary>
    public bool IsExhausted { get; init; }

    /// <summary>Which window is exhausted; only meaningful while <see cref="IsExhausted"/> is true.</summary>
    public HostUsageWindow ExhaustedWindow { get; init; }
}

/// <summary>
/// What a host says about its own usage, as the fractions 0..1 that <c>usage.get</c> reports.
/// </summary>
public sealed record HostMachineUtilization
{
    /// <summary>Whether the three fractions were actually reported.</summary>
    public bool Observed { get; init; }

    /// <summary>The session utilisation, as a fraction 0..1.</summary>
    public double Session { get; init; }

    /// <summary>The weekly utilisation, as a fraction 0..1.</summary>
    public double Weekly { get; init; }

    /// <summary>The daily utilisation, as a fraction 0..1.</summary>
    public double Daily { get; init; }
}
