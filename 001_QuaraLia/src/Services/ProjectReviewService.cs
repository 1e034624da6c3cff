using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// One project review of a given <see cref="AuditKind"/> against one project, shared by every
/// chat of that project through <see cref="ProjectReviewRunRegistry"/>. It runs a review turn
/// through Core's <see cref="ReviewService"/> and reports while it runs, so the activity
/// aggregator can show a "Code review" row.
/// </summary>
public sealed class ProjectReviewService
{
    private int _running;

    public ProjectReviewService(AuditKind kind, string projectPath)
    {
        Kind = kind;
        ProjectPath = projectPath;
    }

    public AuditKind Kind { get; }
    public string ProjectPath { get; }

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>Raised when a review starts and when it ends.</summary>
    public event Action? OnRunningChanged;

    /// <summary>Runs one review; a second call while one runs is refused with an error.</summary>
    public async Task<(string Text, string? Error, bool Interrupted)> RunAsync(
        ReviewService review, string prompt, CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return ("", "A review of this project is already running.", false);
        OnRunningChanged?.Invoke();
        try
        {
            return await review.ReviewAsync(prompt, ct).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
            OnRunningChanged?.Invoke();
        }
    }
}
