namespace QuaraLia.Core.Services;

/// <summary>The commit-and-push a CommitPush queue gate runs for its project; returns whether it succeeded and a detail line.</summary>
public interface IQueueGateCommitPush
{
    Task<(bool Ok, string Detail)> RunAsync(string projectPath, string title, CancellationToken ct);
}
