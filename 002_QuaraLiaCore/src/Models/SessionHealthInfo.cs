namespace QuaraLia.Core.Models;

/// <summary>
/// One live team session's health row (one per role of a project's worker) as the team strip and
/// the session panel show it: where it runs, which phase and review round, how long it has been
/// idle, and, when something broke, the failure spelled out for the user.
/// </summary>
public sealed class SessionHealthInfo
{
    public string ProjectPath { get; init; } = "";
    public string? ProjectLabel { get; init; }
    /// <summary>"planner", "developer", "reviewer" or another role name.</summary>
    public string Role { get; init; } = "";
    public string? PhaseName { get; init; }
    public string? ExecutorLabel { get; init; }
    /// <summary>Session run time, formatted for display.</summary>
    public string Elapsed { get; init; } = "";
    public int IdleSeconds { get; init; }
    public int ReviewRound { get; init; }
    public int MaxReviewRounds { get; init; }
    public SessionHealth Health { get; init; }
    public string? Detail { get; init; }
    public string? FailureKind { get; init; }
    public string? WhatBroke { get; init; }
    public string? Consequence { get; init; }
    public string? ActionTaken { get; init; }
    public string? ExpectedFromUser { get; init; }

    public bool HasIssue => Health != SessionHealth.Healthy;

    public string HealthIcon => Health switch
    {
        SessionHealth.Healthy => "●",
        SessionHealth.Stalled => "◐",
        SessionHealth.RateLimited => "⏸",
        SessionHealth.Stopped => "■",
        _ => "✖",
    };
}
