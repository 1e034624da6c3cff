/*
 * Immutable records describing one guest-link inbox entry and one request for a host to send a
 * message.
 */
namespace QuaraLia.Core.Services;

public record GuestInboxItem(int GuestLinkId, string LinkTitle, int Seq, string GuestName, string Text, GuestEntryState State, int? ReplyToSeq, DateTime? CreatedAt);

/// <summary>
/// ReplyToSeq and MediaIds are optional and default to null.
/// </summary>
public sealed record HostMessageRequest(GuestAuthor Author, string Text, string ClientMsgId, int? ReplyToSeq = null, IReadOnlyList<string>? MediaIds = null);
