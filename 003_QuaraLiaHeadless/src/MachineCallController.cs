using System.Text.Json;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Headless;

/// <summary>
/// Owns the daemon's <c>machine.call</c>/<c>machine.list</c> method
/// implementations, built on <see cref="ClientLinkController"/>'s
/// machine roster and <c>SendMachineCallAsync</c>. <see cref="RegisterMethods"/>
/// registers them on the shared <see cref="MeshRouter"/>.
/// </summary>
public sealed class MachineCallController
{
    private readonly ClientLinkController _clientLink;
    private readonly DaemonMachineCallRouter _router;

    public MachineCallController(ClientLinkController clientLink, MeshRouter router)
    {
        _clientLink = clientLink ?? throw new ArgumentNullException(nameof(clientLink));
        ArgumentNullException.ThrowIfNull(router);
        // The delegates read _clientLink on each call, so roster, local id and link status reflect
        // current state rather than a snapshot from construction.
        _router = new DaemonMachineCallRouter(
            listAccounts: () => _clientLink.Machines,
            localMachineId: () => _clientLink.LocalMachineId,
            sendLocalAsync: (method, p, ct) => DispatchLocalAsync(router, method, p, ct),
            sendRemoteAsync: (method, machineId, p, timeout, ct) =>
                _clientLink.SendMachineCallAsync(method, machineId, p, timeout, ct),
            linkStatus: () => ((_clientLink.LinkStatus.ToString().ToLowerInvariant()), (string?)null));
    }

    /// <summary>
    /// Registers <c>machine.call</c> and <c>machine.list</c> on the router.
    /// </summary>
    public void RegisterMethods(MeshRouter router)
    {
        // Missing params become a default JsonElement with ValueKind Undefined, which is passed on
        // unchanged.
        router.Register("machine.call", (command, connection) =>
            _router.CallAsync(connection.AuthKind, command.Params.GetValueOrDefault(), connection.ConnectionAborted));

        router.Register("machine.list", (_, connection) =>
            _router.ListAsync(connection.AuthKind, connection.ConnectionAborted));
    }

    private static async Task<object?> DispatchLocalAsync(
        MeshRouter router, string method, JsonElement? @params, CancellationToken ct)
    {
        // MeshRouter.DispatchAsync returns a result frame; unwrap it here,
        // turning a failure frame into a MeshErrorException.
        var frame = new MeshCommandFrame { Id = Guid.NewGuid().ToString("N"), Method = method, Params = @params };
        // Each local dispatch gets a fresh Id and an authenticated Normal-kind context.
        // Cancellation follows the caller's token.
        var connection = new MeshConnectionContext { IsAuthenticated = true, AuthKind = MeshAuthKind.Normal, ConnectionAborted = ct };
        var result = await router.DispatchAsync(frame, connection).ConfigureAwait(false);
        if (result.Ok) return result.Data;
        // A failure without error details maps to INTERNAL and is not retryable.
        throw new MeshErrorException(result.Error?.Code ?? "INTERNAL",
            result.Error?.Message ?? "local dispatch failed.", result.Error?.Retryable ?? false);
    }
}
