using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Background poller that keeps a cache of the LAST-KNOWN live snapshot per
/// remote machine, so the cross-machine attention group renders INSTANTLY and
/// only refreshes entries on an interval.
///
/// Behaviour:
///  * poll in the background ~every <see cref="DefaultInterval"/>, skipping a
///    machine already in flight (no overlapping requests);
///  * ONLY run while the app window is visible and not minimised — see
///    <see cref="SetVisibility"/>; and
///  * turn a missed probe into an "unreachable" snapshot (Reachable=false)
///    rather than a fatal error.
///
/// <para><b>"Stale" means UNREACHABLE, not oldest.</b> A snapshot for a machine
/// that is still online (per <see cref="IMeshClientChannel.Machines"/>) is
/// ALWAYS shown. A snapshot whose sample age exceeds twice the poll interval
/// means a missed poll: the row flips to <c>Reachable=false</c> but is KEPT.
/// Machines that are offline or have left the mesh are omitted.</para>
/// </summary>
public sealed class MachineActivityPoller : IDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(20);

    /// <summary>Timeout for a single <c>machine.activity</c> probe.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    private readonly IMeshClientChannel _mesh;
    private readonly IUiDispatcher _ui;
    private readonly TimeSpan _interval;
    private readonly Func<DateTime> _nowUtc;
    private readonly Timer _timer;
    private readonly object _lock = new();
    private readonly Dictionary<string, MachineActivitySnapshot> _cache = new(StringComparer.Ordinal);
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    private bool _polling;
    private bool _disposed;

    /// <summary>Raised (on the UI thread when available) whenever the cache changed.</summary>
    public event Action? Changed;

    public MachineActivityPoller(
        IMeshClientChannel mesh,
        IUiDispatcher ui,
        TimeSpan? interval = null,
        Func<DateTime>? nowUtc = null)
    {
        _mesh = mesh;
        _ui = ui;
        _interval = interval ?? DefaultInterval;
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        // The timer is created dormant, so nothing fires until Start.
        _timer = new Timer(_ => OnTick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _mesh.MachinesChanged += OnMachinesChanged;
    }

    // ---------- visibility gating ----------

    /// <summary>Whether the periodic timer is currently running.</summary>
    public bool IsPolling
    {
        get { lock (_lock) return _polling; }
    }

    /// <summary>
    /// The currently held snapshots, one per online remote machine, in mesh order.
    /// A snapshot more than twice the poll interval old is reclassified as
    /// unreachable.
    /// </summary>
    public IReadOnlyList<MachineActivitySnapshot> Snapshots
    {
        get { return BuildSnapshots(); }
    }

    /// <summary>
    /// Build the merged attention set (local activity joined with every remote
    /// machine) directly off the poller's own cache, without a round trip.
    /// </summary>
    public (int TotalCount, IReadOnlyList<MachineActivityGroup> Groups, int UnreachableMachines)
        BuildRollup(IReadOnlyList<ActivityItem> localItems) =>
        ActivityRollup.Merge(localItems, BuildSnapshots());

    /// <summary>
    /// Start polling only when the window is visible and not minimised; stop
    /// (and clear any pending tick) otherwise.
    /// </summary>
    public void SetVisibility(bool isVisible, bool isMinimized)
    {
        if (MachinesPollingGate.ShouldPoll(isVisible, isMinimized))
            Start();
        else
            Stop();
    }

    /// <summary>Begin periodic polling (immediate first tick).</summary>
    public void Start()
    {
        lock (_lock)
        {
            // Start is a no-op when polling is already on or after Dispose.
            if (_disposed || _polling) return;
            _polling = true;
        }
        // A zero due time makes the first tick fire at once; later ticks follow every interval.
        // This call runs outside the lock, so Stop or Dispose may race it, and OnTick re-checks
        // the flags.
        _timer.Change(TimeSpan.Zero, _interval);
    }

    /// <summary>Stop periodic polling. In-flight probes are allowed to land.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_polling) return;
            _polling = false;
        }
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Fire an immediate probe pass out-of-band (e.g. user hit Refresh).</summary>
    public void RefreshNow() => _ = RefreshNowAsync();

    /// <summary>
    /// Probe every other online machine once, bypassing polling state. The
    /// returned task completes after every probe has either updated the cache
    /// or marked the machine unreachable (or when the poller is disposed).
    /// </summary>
    public async Task RefreshNowAsync()
    {
        if (_disposed) return;
        var machines = _mesh.Machines
            .Where(m => m.Online && !string.IsNullOrEmpty(m.MachineId) && !IsSelf(m.MachineId))
            .ToList();
        var tasks = new List<Task>(machines.Count);
        foreach (var m in machines)
            tasks.Add(ProbeAsync(m.MachineId, DisplayNameOf(m)));
        if (tasks.Count > 0)
            await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    // ---------- internals ----------

    private void OnTick()
    {
        lock (_lock)
        {
            // A tick queued before Stop or Dispose returns here without probing.
            if (!_polling || _disposed) return;
        }
        _ = RefreshNowAsync();
    }

    private void OnMachinesChanged()
    {
        bool polling;
        lock (_lock)
        {
            polling = _polling;
        }

        // A membership change triggers probes only while polling. Changed is raised either way
        // because BuildSnapshots reads the live mesh list.
        if (polling)
            RefreshNow();

        RaiseChanged();
    }

    private async Task ProbeAsync(string machineId, string display)
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Add returns false when this machine already has a probe out, so overlapping requests
            // are skipped. This return comes before the try, so the finally that clears the entry
            // never runs for a duplicate.
            if (!_inFlight.Add(machineId)) return;
        }

        try
        {
            MeshResultFrame frame;
            try
            {
                frame = await _mesh.SendCommandAsync(
                    "machine.activity", machineId, null, CommandTimeout, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The token is cancelled only by Dispose, so a cancelled probe writes nothing to
                // the cache.
                return;
            }
            catch (InvalidOperationException)
            {
                Store(Unreachable(machineId, display, reason: "node offline"));
                return;
            }
            catch (TimeoutException)
            {
                Store(Unreachable(machineId, display, reason: "no response"));
                return;
            }
            catch (Exception ex)
            {
                // Any other failure counts as a missed probe — flip to unreachable
                // rather than letting a fire-and-forget task die silently.
                DiagnosticLogger.Log("MESH_CLIENT", $"machine.activity failed: {ex.GetType().Name}: {ex.Message}");
                // General Exception is caught last so that the specific cases above keep their own
                // reasons.
                Store(Unreachable(machineId, display, reason: "no response"));
                return;
            }

            if (!frame.Ok)
            {
                Store(Unreachable(machineId, display, reason: MapActivityError(frame.Error?.Code)));
                return;
            }

            var snapshot = ParseSnapshot(frame.Data, machineId, display);
            Store(snapshot ?? Unreachable(machineId, display, reason: "no response"));
        }
        finally
        {
            // This runs on every path, including the early returns above. The in-flight entry is
            // always cleared and Changed is always raised, even when a disposal cancelled the
            // probe.
            lock (_lock) _inFlight.Remove(machineId);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Store a probe result, stamping the cache write time so freshness is
    /// measured against when WE learned about it, not the remote's clock.
    /// </summary>
    private void Store(MachineActivitySnapshot snapshot)
    {
        // The `with` copy overrides the timestamp with the local clock. A sample is therefore
        // never judged stale because the remote's clock is skewed.
        lock (_lock)
            _cache[snapshot.MachineId] = snapshot with { SampledAtUtc = _nowUtc() };
    }

    private IReadOnlyList<MachineActivitySnapshot> BuildSnapshots()
    {
        var now = _nowUtc();
        // Only two missed polls age out a sample. With the default 20 s interval, staleAfter is 40
        // s, so a reachable sample stored 41 s ago is shown as unreachable.
        var staleAfter = TimeSpan.FromTicks(_interval.Ticks * 2);
        var list = new List<MachineActivitySnapshot>();

        foreach (var machine in _mesh.Machines)
        {
            if (string.IsNullOrEmpty(machine.MachineId) || IsSelf(machine.MachineId))
                continue;
            if (!machine.Online)
                continue; // offline machines have nothing to attend to; omit them.

            var display = DisplayNameOf(machine);
            MachineActivitySnapshot? cached;
            lock (_lock) _cache.TryGetValue(machine.MachineId, out cached);

            // The row stays unreachable until the first stored probe result for this machine.
            if (cached is null)
            {
                // Online but not probed yet (probe still in flight): surface a
                // neutral row until the first sample lands.
                list.Add(Unreachable(machine.MachineId, display, reason: "no response"));
                continue;
            }

            // Age is measured from when WE stored the sample (SampledAtUtc).
            // Two missed polls => treat as unreachable but KEEP the row.
            if (cached.Reachable && now - cached.SampledAtUtc > staleAfter)
            {
                // This uses the display name from the last reply rather than the mesh descriptor,
                // so the row keeps the name it had.
                list.Add(Unreachable(machine.MachineId, cached.DisplayName, reason: "no response"));
                continue;
            }

            list.Add(cached);
        }

        return list;
    }

    private bool IsSelf(string machineId)
    {
        // When LocalMachineId is null, no machine counts as self.
        var local = _mesh.LocalMachineId;
        return local is not null && string.Equals(machineId, local, StringComparison.Ordinal);
    }

    private static string DisplayNameOf(MeshMachineInfo m)
    {
        if (!string.IsNullOrWhiteSpace(m.Descriptor))
            return m.Descriptor;
        return m.MachineId;
    }

    private MachineActivitySnapshot Unreachable(string machineId, string display, string reason)
        => new(
            MachineId: machineId,
            DisplayName: display,
            Reachable: false,
            Items: Array.Empty<ActivityItem>(),
            SampledAtUtc: _nowUtc(),
            UnavailableReason: reason);

    // ---------- wire mapping ----------

    /// <summary>
    /// Maps a failed <c>machine.activity</c> reply's error code to the one-line
    /// diagnostic shown on the remote column. UNKNOWN_METHOD/METHOD_UNAVAILABLE
    /// distinguish a node too old to report activity from an unreachable one.
    /// </summary>
    private static string MapActivityError(string? code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" => "node too old to report activity",
        "MACHINE_OFFLINE" => "node offline",
        _ => "no response",
    };

    /// <summary>
    /// <see cref="JsonDefaults.ReadOptions"/> PLUS a converter that maps ANY
    /// unrecognised enum value → Background. The default converter THROWS on an
    /// unknown kind, which would fail the ENTIRE snapshot and mark a healthy
    /// remote unreachable the instant it emits a kind this build lacks.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotReadOptions = CreateSnapshotReadOptions();

    private static JsonSerializerOptions CreateSnapshotReadOptions()
    {
        // Copying the options leaves the shared defaults unchanged.
        var options = new JsonSerializerOptions(JsonDefaults.ReadOptions);
        // Inserting at index 0 lets this converter win over any ActivityKind converter already
        // present in the copied options.
        options.Converters.Insert(0, new UnknownActivityKindAsBackgroundConverter());
        return options;
    }

    private sealed class UnknownActivityKindAsBackgroundConverter
        : System.Text.Json.Serialization.JsonConverter<ActivityKind>
    {
        public override ActivityKind Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            const ActivityKind fallback = ActivityKind.Background;

            if (reader.TokenType == JsonTokenType.String &&
                Enum.TryParse<ActivityKind>(reader.GetString(), ignoreCase: true, out var byName) &&
                Enum.IsDefined(byName))
            {
                return byName;
            }

            if (reader.TokenType == JsonTokenType.Number &&
                reader.TryGetInt32(out var byNumber) &&
                Enum.IsDefined((ActivityKind)byNumber))
            {
                return (ActivityKind)byNumber;
            }

            // Unknown kind from a newer sender: consume it and keep the item.
            reader.Skip();
            return fallback;
        }

        public override void Write(
            Utf8JsonWriter writer, ActivityKind value, JsonSerializerOptions options)
        {
            // Writes the camelCase name of the value.
            writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
        }
    }

    private static MachineActivitySnapshot? ParseSnapshot(object? data, string machineId, string display)
    {
        // Any payload other than a JSON object, including null, yields null.
        if (data is not JsonElement el || el.ValueKind != JsonValueKind.Object)
            return null;
        try
        {
            var snapshot = JsonSerializer.Deserialize<MachineActivitySnapshot>(el, SnapshotReadOptions);
            // A reply that says Reachable=false or has no Items counts as unparseable. The caller
            // turns the null into a "no response" row.
            if (snapshot is null || !snapshot.Reachable || snapshot.Items is null)
                return null;

            // Fill in the identity we asked for wherever the node's reply left
            // its id or display name blank.
            var mid = string.IsNullOrEmpty(snapshot.MachineId) ? machineId : snapshot.MachineId;
            var name = string.IsNullOrWhiteSpace(snapshot.DisplayName) ? display : snapshot.DisplayName;
            return snapshot with { MachineId = mid, DisplayName = name };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void RaiseChanged()
    {
        if (_disposed) return;
        // When a UI dispatcher is available, handlers run on the UI thread. Otherwise they run on
        // the calling thread, which may be a thread-pool thread.
        if (_ui.IsAvailable)
            _ui.Post(InvokeChanged);
        else
            InvokeChanged();
    }

    private void InvokeChanged()
    {
        // A throwing handler is logged so that its exception cannot escape into the timer callback
        // or a probe task.
        try { Changed?.Invoke(); }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"MachineActivityPoller Changed handler threw: {ex.Message}");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _polling = false;
        }

        // Unsubscribing first stops membership events from starting new probes during teardown.
        try { _mesh.MachinesChanged -= OnMachinesChanged; } catch { }
        // Make the timer quiet BEFORE disposing it so a callback already queued
        // on the ThreadPool bails on _disposed instead of racing the dispose.
        try { _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); } catch { }
        _timer.Dispose();
        // Cancelling aborts pending SendCommandAsync calls, and those probes return without
        // storing anything.
        try { _cts.Cancel(); _cts.Dispose(); } catch { }
    }
}
