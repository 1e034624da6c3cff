using QuaraLia.Core.Mesh;

namespace QuaraLia.Services;

/// <summary>
/// The desktop's link to the user's machine mesh (through the relay): the machine roster, this
/// machine's identity, commands to other machines, and roster administration (unenroll,
/// approve, decline). Wraps a <see cref="MeshClientLink"/>; the roster is read when the link
/// connects and then on a fixed interval.
/// </summary>
public sealed class MeshClientService : IMeshClientChannel, IAsyncDisposable
{
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RosterInterval = TimeSpan.FromMinutes(1);

    private readonly MeshClientLink _link;
    private readonly Timer _rosterTimer;
    private IReadOnlyList<MeshMachineInfo> _machines = Array.Empty<MeshMachineInfo>();

    /// <param name="meshDataDir">The mesh state folder (machine identity, enrollment).</param>
    public MeshClientService(string relayUrl, string profileId, Func<string?> getBearerToken, string meshDataDir)
    {
        SelfStateRoot = meshDataDir;
        _link = new MeshClientLink(null, getBearerToken, profileId, relayUrl, onConnected: () => _ = RefreshMachinesAsync());
        _link.EventReceived = frame => EventReceived?.Invoke(frame);
        _link.StatusChanged += status => LinkStatusChanged?.Invoke(status);
        _rosterTimer = new Timer(_ => _ = RefreshMachinesAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public event Action<MeshEventFrame>? EventReceived;
    public event Action<RelayLinkStatus>? LinkStatusChanged;
    public event Action? MachinesChanged;

    /// <summary>The mesh state folder of this machine.</summary>
    public string SelfStateRoot { get; }

    public RelayLinkStatus Status => _link.Status;
    public RelayLinkStatus LinkStatus => _link.Status;
    public bool IsAvailable => _link.Status == RelayLinkStatus.Connected;

    /// <summary>The last failure reading the roster, or null.</summary>
    public string? LastError { get; private set; }

    public IReadOnlyList<MeshMachineInfo> Machines => _machines;

    /// <summary>This machine's mesh id, read from its identity file (null before enrollment).</summary>
    public string? SelfMachineId => TryReadSelfIdentity()?.MachineId;
    public string? LocalMachineId => SelfMachineId;

    /// <summary>The id this machine holds in the roster the relay returned; null until it appears there.</summary>
    public string? TrustedSelfMachineId => SelfMachineId is { } id && _machines.Any(m => m.MachineId == id) ? id : null;

    public (string MachineId, string DisplayName)? TryReadSelfIdentity()
    {
        try
        {
            var identity = MachineIdentity.TryLoad(SelfStateRoot);
            return identity == null ? null : (identity.MachineId, identity.DisplayName);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("MESH_CLIENT", $"Reading the machine identity failed: {ex.Message}");
            return null;
        }
    }

    public void Start()
    {
        _link.Start();
        _rosterTimer.Change(RosterInterval, RosterInterval);
    }

    public async Task<MeshResultFrame?> SendCommandAsync(string? method, string machineId, object? @params, TimeSpan timeout, CancellationToken ct)
        => await _link.SendCommandAsync(method ?? "", machineId, @params, timeout, ct).ConfigureAwait(false);

    public Task<MeshResultFrame?> SendCommandAsync(string method, string machineId, object? @params, CancellationToken ct)
        => SendCommandAsync(method, machineId, @params, DefaultCommandTimeout, ct);

    public Task<UnenrollResult> UnenrollAsync(string machineId, CancellationToken ct) => _link.UnenrollAsync(machineId, ct);
    public Task<MachineApprovalResult> ApproveMachineAsync(string machineId, CancellationToken ct) => _link.ApproveMachineAsync(machineId, ct);
    public Task<MachineApprovalResult> DeclineMachineAsync(string machineId, CancellationToken ct) => _link.DeclineMachineAsync(machineId, ct);

    /// <summary>Reads the roster from the relay; a failure keeps the last roster and is remembered in LastError.</summary>
    public async Task RefreshMachinesAsync(CancellationToken ct = default)
    {
        try
        {
            _machines = await _link.ListMachinesAsync(ct).ConfigureAwait(false);
            LastError = null;
            MachinesChanged?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _rosterTimer.DisposeAsync().ConfigureAwait(false);
        await _link.DisposeAsync().ConfigureAwait(false);
    }
}
