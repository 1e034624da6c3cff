/*
 * Optional closure evidence: a chat, a sequence range and a quote, each defaulting to null.
 */
namespace QuaraLia.Core.Models;

public sealed record SecretaryClosureEvidence(
    string? ChatId = null,
    long? FromSeq = null,
    long? ToSeq = null,
    string? Quote = null);
