namespace QuaraLia.Core.Models;

/// <summary>
/// One project on the secretary dashboard: what is happening in its team, the tasks waiting on the
/// user, and its open todos (the count is Unknown when the todos could not be read).
/// </summary>
public sealed record DashboardProjectRow(
    string ProjectPath,
    string DisplayName,
    DashboardWhatIsHappening WhatIsHappening,
    IReadOnlyList<DashboardTaskRow> AwaitingTasks,
    CountFigure OpenTodoCount,
    IReadOnlyList<DashboardTodoRow> OpenTodos);
