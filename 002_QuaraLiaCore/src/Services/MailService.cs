/*
 * Immutable result records for mail operations: each result pairs an Ok flag and a NotPremium flag
 * with nullable payload fields and a Reason string.
 */
using System;
using System.Collections.Generic;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;
public sealed record MailAttachmentInfo(int Index, string FileName, string ContentType, long SizeBytes);

public sealed record MailAddressResult(
    bool Ok, bool NotPremium, string? Address, string? Status, string? Reason);

public sealed record MailListResult(
    bool Ok, bool NotPremium, IReadOnlyList<MailMessageSummary>? Messages, string? Reason);

/// <summary>
/// Only the first five values are required; the message metadata after them defaults to null, or to
/// false for Seen, when not supplied.
/// </summary>
public sealed record MailReadResult(
    bool Ok, bool NotPremium, string? Body, IReadOnlyList<MailAttachmentInfo>? Attachments, string? Reason,
    string? Uid = null, string? From = null, string? FromName = null, string? To = null,
    string? Subject = null, DateTime? DateUtc = null, bool Seen = false,
    DateTime? DeleteAfterUtc = null, int? RetentionDaysLeft = null);
