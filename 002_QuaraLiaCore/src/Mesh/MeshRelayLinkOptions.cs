namespace QuaraLia.Core.Mesh;

/// <summary>
/// Knobs of the <see cref="MeshRelayLink"/> reconnect loop: the same backoff, pending-approval and
/// jitter settings as <see cref="MeshClientLinkOptions"/>, plus the heartbeat cadence.
/// </summary>
public sealed class MeshRelayLinkOptions
{
    /// <summary>Wait between connect attempts; the last entry repeats.</summary>
    public TimeSpan[] Backoff { get; init; } = new MeshClientLinkOptions().Backoff;

    /// <summary>Wait between attempts while the relay reports the machine pending approval.</summary>
    public TimeSpan[] PendingApprovalBackoff { get; init; } = new MeshClientLinkOptions().PendingApprovalBackoff;

    /// <summary>Relative jitter (0..1) applied to every backoff wait.</summary>
    public double JitterFraction { get; init; } = 0.2;

    /// <summary>Jitter sampler in [0,1); null uses <see cref="Random.Shared"/>.</summary>
    public Func<double>? Jitter { get; init; }

    /// <summary>Interval between <c>machine.heartbeat</c> events on a connected link.</summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);
}
