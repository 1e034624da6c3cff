/*
 * Immutable records carrying dashboard rows for tasks, to-dos and activity lines; each carries an
 * OriginChatState next to its optional originating chat id.
 */
using System;

namespace QuaraLia.Core.Models;

/// <summary>
/// AwaitingReason and PlannerQuestion are nullable, so a task row may carry neither.
/// </summary>
public sealed record DashboardTaskRow(
    string FeatureId,
    string Title,
    string ProjectPath,
    string? CreatedByChatId,
    AwaitingUserReason? AwaitingReason,
    string? PlannerQuestion,
    OriginChatState OriginChat);

public sealed record DashboardTodoRow(
    Guid Id,
    string Text,
    string CreatedBy,
    string? ChatId,
    DateTime CreatedAtUtc,
    string? TabId,
    OriginChatState OriginChat);

public sealed record DashboardActivityLine(
    string FeatureId,
    string Title,
    string PhaseName,
    bool IsCancelled,
    string? CreatedByChatId,
    OriginChatState OriginChat,
    DashboardStuckReason? StuckReason);
