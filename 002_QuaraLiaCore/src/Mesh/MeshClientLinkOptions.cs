namespace QuaraLia.Core.Mesh;

/// <summary>
/// Options shared by <see cref="MeshServerHostedService"/> and
/// <see cref="MeshPeerHostedService"/>. Both services run a "connect, run,
/// reconnect on failure" loop that needs the same client knobs SignalR's
/// automatic reconnect used to provide — backoff schedule, jitter, and a
/// longer cadence for the pending-approval loop.
///
/// Both services register <c>services.AddSingleton(_ =&gt; options)</c> in
/// their extension method so DI has one shared instance to inject; overrides
/// in tests are plumbed via the extension method's <c>configureOptions</c>
/// param, not via service-collection mutation.
/// </summary>
public sealed class MeshClientLinkOptions
{
    /// <summary>Backoff between connect attempts when not pending
    /// approval. Schedule is <c>[5s, 10s, 30s, 60s]</c> by default, held at
    /// the last value forever — a 60-second offline cadence is what the
    /// operator expects once the broker has been unreachable for a while.</summary>
    public TimeSpan[] Backoff { get; init; } =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    };

    /// <summary>Backoff when the broker emitted <c>mesh.machine
    /// .pending_approval</c>. Default <c>[1m, 2m, 5m]</c> — a slower cadence
    /// than the connection backoff because polling for a freshly-pending
    /// line is mostly waiting on a human to run
    /// <c>POST /mesh/v1/machines/{id}/approve</c>. Held at the last value
    /// indefinitely so an unintended device that was never approved stays
    /// quiet — not a flood hit on every cadence slot.</summary>
    public TimeSpan[] PendingApprovalBackoff { get; init; } =
    {
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300),
    };

    /// <summary>Relative jitter (0..1) applied to every wait. Default 0.2
    /// gives ±20% slices around the scheduled delay — enough to spread a
    /// fleet of agents off a shared baseline once the broker restarts and
    /// every WS snaps back at once. Set to 0 in tests so
    /// <see cref="MeshLinkReconnectPolicy.NextDelay"/> is fully
    /// deterministic paired with the injected <see cref="Jitter"/> sampler.</summary>
    public double JitterFraction { get; init; } = 0.2;

    /// <summary>Jitter sampler; null unless overridden. Tests pin this
    /// to a fixed value (e.g. <c>() =&gt; 0.5</c>, which collapses the
    /// jitter to zero) so the next-delay computation is reproducible
    /// alongside <see cref="JitterFraction"/> = 0.</summary>
    public Func<double>? Jitter { get; init; }
}
