namespace QuaraLia.Core.Models;

/// <summary>
/// Resolvable is the zero value, so an unset state reads as Resolvable and not as
/// NeverRecorded.
/// </summary>
public enum OriginChatState
{
    Resolvable,
    ChatGone,
    NeverRecorded
}
