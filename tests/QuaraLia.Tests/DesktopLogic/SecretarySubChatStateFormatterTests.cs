using QuaraLia.Core.Models;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class SecretarySubChatStateFormatterTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 7, 50, DateTimeKind.Utc);

    [Fact]
    public void Live_rooms_come_first_capped_at_five_with_running_minutes_and_escalation()
    {
        var live = new List<LiveSubChatSnapshot>
        {
            new("a", "Fix build", new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), false),
            new("b", "Ask user", Now.AddMinutes(5), true),
        };
        for (var i = 0; i < 4; i++) live.Add(new($"x{i}", $"Extra {i}", Now, false));

        var lines = SecretarySubChatStateFormatter.Format(live, null!, Now);

        Assert.Equal(5, lines.Count);
        Assert.Equal("Fix build - running since 10:00 (7 min)", lines[0]);
        // A start in the future shows 0 minutes.
        Assert.Equal("Ask user - running since 10:12 (0 min) - waiting for an answer (escalated)", lines[1]);
        Assert.Equal("Extra 2 - running since 10:07 (0 min)", lines[4]);
    }

    [Fact]
    public void Finished_rooms_skip_live_ids_sort_newest_first_and_fold_beyond_eight()
    {
        var live = new[] { new LiveSubChatSnapshot("ROOM-1", "Live one", Now, false) };
        var closed = new List<SubChatHistorySummary>
        {
            new() { SessionId = "room-1", Title = "Same room", ClosedAt = Now, Status = "Completed" },
            null!,
        };
        for (var i = 0; i < 11; i++)
            closed.Add(new() { SessionId = $"c{i}", Title = $"Closed {i}", ClosedAt = Now.AddHours(-20 + i), Status = "Failed" });

        var lines = SecretarySubChatStateFormatter.Format(live, closed, Now);

        Assert.Equal(1 + 8 + 1, lines.Count);
        Assert.DoesNotContain(lines, l => l.StartsWith("Same room"));
        Assert.Equal("Closed 10 - failed at 2026-03-01 00:07", lines[1]);
        Assert.StartsWith("Closed 3 - ", lines[8]);
        Assert.Equal("... and 3 older finished sub-chats", lines[9]);
    }

    [Fact]
    public void Nothing_live_or_closed_gives_no_lines()
    {
        Assert.Empty(SecretarySubChatStateFormatter.Format(null!, Array.Empty<SubChatHistorySummary>(), Now));
    }

    [Fact]
    public void Reading_live_rooms_answers_null_on_timeout_fault_or_throw()
    {
        IReadOnlyList<LiveSubChatSnapshot> rooms = new[] { new LiveSubChatSnapshot("a", "A", Now, false) };
        var never = new TaskCompletionSource<IReadOnlyList<LiveSubChatSnapshot>>();

        Assert.Same(rooms, SecretarySubChatStateFormatter.TryReadWithinBudget(() => Task.FromResult(rooms), TimeSpan.FromSeconds(5)));
        Assert.Null(SecretarySubChatStateFormatter.TryReadWithinBudget(() => never.Task, TimeSpan.FromMilliseconds(50)));
        Assert.Null(SecretarySubChatStateFormatter.TryReadWithinBudget(
            () => Task.FromException<IReadOnlyList<LiveSubChatSnapshot>>(new IOException("db")), TimeSpan.FromSeconds(5)));
        Assert.Null(SecretarySubChatStateFormatter.TryReadWithinBudget(() => throw new InvalidOperationException(), TimeSpan.FromSeconds(5)));
    }
}
