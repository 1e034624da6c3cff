using QuaraLia.Models;
using QuaraLia.Services.Escalation;

namespace QuaraLia.Tests.DesktopServices;

public sealed class EscalationQueueTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-esc-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static EscalationPacket Packet(string id, string identity = "worker-1") => new()
    {
        Id = id, Identity = identity, Timestamp = DateTime.UtcNow, Action = "git push",
        WhyNeeded = "release", ExpectedEffect = "branch published", WhatCouldGoWrong = "wrong remote",
        WhatIChecked = "remote url",
    };

    private static EscalationDecision Decision(string packetId, EscalationStatus status) => new()
    {
        Id = "d-" + packetId, PacketId = packetId, Decision = status, DecidedBy = "user",
        DecidedAt = DateTime.UtcNow, ViewedRiskField = false,
    };

    [Fact]
    public async Task A_decided_packet_leaves_the_pending_list_and_both_survive_a_restart()
    {
        var queue = new EscalationQueue(_dir);
        await queue.LoadAsync();
        Assert.True(await queue.EnqueueAsync(Packet("p1")));
        Assert.True(await queue.EnqueueAsync(Packet("p2")));

        Assert.True(await queue.DecideAsync("p1", Decision("p1", EscalationStatus.Accepted)));
        Assert.False(await queue.DecideAsync("p1", Decision("p1", EscalationStatus.Refused))); // already decided

        var reopened = new EscalationQueue(_dir);
        await reopened.LoadAsync();
        Assert.Equal(new[] { "p2" }, reopened.GetPending().Select(p => p.Id));
        Assert.Equal(1, await reopened.GetRubberStampStatsAsync());
    }

    [Fact]
    public async Task Invalid_packets_and_more_than_the_pending_limit_per_identity_are_refused()
    {
        var queue = new EscalationQueue(_dir);
        await queue.LoadAsync();
        Assert.False(await queue.EnqueueAsync(Packet("anon", identity: "anonymous")));
        Assert.False(await queue.EnqueueAsync(Packet("blank") with { WhatIChecked = " " }));

        for (var i = 0; i < EscalationQueue.MaxPendingPerIdentity; i++)
            Assert.True(await queue.EnqueueAsync(Packet("w1-" + i)));
        Assert.False(await queue.EnqueueAsync(Packet("w1-over")));
        Assert.True(await queue.EnqueueAsync(Packet("w2-0", identity: "worker-2")));
    }

    [Fact]
    public async Task A_corrupt_queue_file_is_not_overwritten()
    {
        var path = Path.Combine(_dir, "escalations", "queue.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        var queue = new EscalationQueue(_dir);
        await queue.LoadAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync(Packet("p1")));
        Assert.Equal("{ not json", File.ReadAllText(path));
    }
}
