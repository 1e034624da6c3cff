namespace QuaraLia.Core.Services;

/// <summary>
/// The host-owned chat-closure watchdog injected into every tab (TabHostViewModel.ChatClosureWatchdog).
/// No caller reads anything from it yet.
/// </summary>
public sealed class ChatClosureWatchdog
{
}
