/*
 * Registers the three machine.* handlers on a MeshRouter, all with authRequired false so they are
 * reachable before authentication. Authenticate checks the presented pairing token and, on
 * success, marks the connection authenticated. Describe and capabilities answer from the identity
 * and the capability list.
 */
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// machine.authenticate/describe/capabilities handlers — the machine control plane's three
/// method handlers.
/// </summary>
public static class MachineMethods
{
    public const int MaxAuthAttemptsPerConnection = 5;

    /// <summary>Registers the machine.* methods on the router.</summary>
    public static void Register(
        MeshRouter router,
        MachineIdentity identity,
        PairingTokenStore tokens,
        IReadOnlyList<string> capabilities)
    {
        router.Register("machine.authenticate", (command, conn) =>
        {
            // This check runs before the token is read. After five wrong tokens the count is 5, so
            // a sixth attempt gets RATE_LIMITED even with the right token, and the client maps
            // that code to ConnectOutcome.RateLimited.
            if (conn.FailedAuthAttempts >= MaxAuthAttemptsPerConnection)
                throw new MeshErrorException("RATE_LIMITED",
                    "Too many failed pairing attempts on this connection; reconnect to retry.");

            string? presented = null;
            // A missing, non-object or non-string token leaves presented null, which is passed to
            // Validate as is.
            if (command.Params is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                presented = t.GetString();

            if (!tokens.Validate(presented))
            {
                // Unauthorized or missing token.
                conn.FailedAuthAttempts++;
                throw new MeshErrorException("UNAUTHORIZED", "Invalid pairing token.");
            }

            conn.IsAuthenticated = true;
            conn.ClientId = command.From;
            return Task.FromResult<object?>(new { machineId = identity.MachineId });
        }, authRequired: false);

        // The descriptor just reports identity/capability facts.
        router.Register("machine.describe", (_, _) =>
            Task.FromResult<object?>(identity.BuildDescriptor(capabilities)), authRequired: false);

        router.Register("machine.capabilities", (_, _) =>
            Task.FromResult<object?>(new { capabilities }), authRequired: false);
    }
}
