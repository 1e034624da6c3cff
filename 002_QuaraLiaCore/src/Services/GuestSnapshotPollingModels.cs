/*
 * Defines two value-equality records: a ref name with its commit SHA, and a guest question whose
 * title, guest name and creation time may be null.
 */
using System;

namespace QuaraLia.Core.Services
{
    public record GuestSnapshot(string RefName, string CommitSha);
    public sealed record GuestQuestion(
        int LinkId,
        string ChatId,
        string? LinkTitle,
        long Seq,
        string? GuestName,
        string Text,
        DateTime? CreatedAt);
}
