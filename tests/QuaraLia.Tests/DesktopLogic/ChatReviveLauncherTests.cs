using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// WpfChatReviveHost is the desktop's host; App.Services hands ReviveChatAsync to both completion notifiers as their revive launcher.
public class ChatReviveLauncherTests
{
    private sealed class Target(bool disposed) : IChatNotificationTarget
    {
        public bool IsDisposed => disposed;
        public string? CurrentChatId => "c1";
        public void AppendSystemNotification(string text, InboxCorrelation? correlation = null, MessageAuthorKind? authorKind = null, string? authorName = null) { }
        public Task TriggerSystemMessageAsync(string text, bool rethrowOnFailure = false, InboxCorrelation? correlation = null, string? notificationId = null,
            string? projectPath = null, MessageAuthorKind? authorKind = null, string? authorName = null) => Task.CompletedTask;
    }

    private sealed class Host(IChatNotificationTarget? open, IChatNotificationTarget? restored) : IChatReviveHost
    {
        public List<string> Calls { get; } = new();
        public IChatNotificationTarget? FindOpenSession(string chatId) => open;
        public IChatNotificationTarget? RestoreInBackground(string projectPath, string chatId) { Calls.Add($"restore {projectPath} {chatId}"); return restored; }
        public void SurfaceArrival() => Calls.Add("surface");
    }

    [Fact]
    public async Task An_open_session_is_returned_without_a_restore()
    {
        var open = new Target(false);
        var host = new Host(open, new Target(false));

        Assert.Same(open, await ChatReviveLauncher.ReviveChatAsync(host, "c1", "/p"));
        Assert.Empty(host.Calls);
    }

    [Fact]
    public async Task A_disposed_session_is_restored_and_only_a_live_restore_is_surfaced()
    {
        var restored = new Target(false);
        var host = new Host(new Target(true), restored);
        Assert.Same(restored, await ChatReviveLauncher.ReviveChatAsync(host, "c1", "/p"));
        Assert.Equal(new[] { "restore /p c1", "surface" }, host.Calls);

        var failed = new Host(null, new Target(true));
        await ChatReviveLauncher.ReviveChatAsync(failed, "c1", "/p");
        Assert.Equal(new[] { "restore /p c1" }, failed.Calls);
    }
}
