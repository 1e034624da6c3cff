/*
 * Runs one commit per repository in input order through the given runner and turns any failure
 * other than cancellation into an error result, so one bad repository does not stop the rest. It
 * then renders the results as a single summary line.
 */
namespace QuaraLia.Core.Services;

public static class MultiRepoCommitOrchestrator
{
    public static async Task<IReadOnlyList<RepoCommitResult>> RunAllAsync(
        IReadOnlyList<RepoCommitRequest> repos,
        IRepoCommitRunner                runner,
        CancellationToken                ct)
    {
        var results = new List<RepoCommitResult>(repos.Count);
        foreach (var repo in repos)
        {
            // Checked between repositories, so a cancelled run stops before the next one and the
            // results gathered so far are discarded.
            ct.ThrowIfCancellationRequested();
            try
            {
                results.Add(await runner.RunAsync(repo, ct));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of being recorded, so it never shows up as a
                // per-repository failure.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions become a result carrying only the name and message, which keeps
                // exactly one entry per request.
                results.Add(new RepoCommitResult
                {
                    DisplayName = repo.DisplayName,
                    Error       = ex.Message
                });
            }
        }
        return results;
    }

    public static string BuildSummary(IReadOnlyList<RepoCommitResult> results)
    {
        if (results is null || results.Count == 0) return "No repositories to process.";

        return string.Join(" · ", results.Select(Segment));
    }

    private static string Segment(RepoCommitResult r)
    {
        // Order matters: pushed, then classified push failure, then commit-only; Committed with a
        // NonFastForward failure reads "api FAIL push rejected — pull first".
        if (r.Pushed) return $"{r.DisplayName} OK pushed";

        if (r.PushFailure is { } kind)
            return $"{r.DisplayName} FAIL {PushFailureClassifier.Describe(kind)}";

        if (r.Committed) return $"{r.DisplayName} OK committed";

        // A blank Error here reads as "nothing to commit".
        var reason = string.IsNullOrWhiteSpace(r.Error) ? "nothing to commit" : r.Error!;
        return $"{r.DisplayName} FAIL {reason}";
    }
}
