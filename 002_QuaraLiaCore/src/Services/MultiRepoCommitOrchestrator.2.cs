namespace QuaraLia.Core.Services;

/// <summary>
/// Sequential multi-repo iteration.
///
/// <para><b>Exception cap.</b> An unexpected exception from one repo is converted to a
/// per-repo FAIL result and the run continues with the next repo; it never aborts the
/// batch. <c>OperationCanceledException</c> stays the exception — it is the run's
/// cancellation, not a repo failure.</para>
/// </summary>
public static class MultiRepoCommitOrchestrator
{
    public static async Task<IReadOnlyList<RepoCommitResult>> RunAllAsync(
        IReadOnlyList<RepoCommitRequest> repos,
        IRepoCommitRunner runner,
        CancellationToken ct)
    {
        var results = new List<RepoCommitResult>(repos.Count);

        foreach (var repo in repos)
        {
            // Cancellation is checked before each repo, so a cancelled run keeps no partial
            // results for later repos.
            ct.ThrowIfCancellationRequested();

            try
            {
                // The token is passed through, so a cancellation inside a repo surfaces as the
                // rethrown exception below.
                results.Add(await runner.RunAsync(repo, ct));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only the message is kept; every flag stays false, so the summary shows this repo
                // as a FAIL with that message.
                results.Add(new RepoCommitResult
                {
                    DisplayName = repo.DisplayName,
                    Error = ex.Message,
                });
            }
        }

        return results;
    }

    /// <summary>
    /// One summary line, repos joined by <c> · </c>.
    /// Example: <c>QuaraLia.Core OK pushed · Website FAIL push rejected — pull first</c>.
    /// </summary>
    public static string BuildSummary(IReadOnlyList<RepoCommitResult> results)
    {
        if (results is null || results.Count == 0)
            return "No repositories to process.";

        return string.Join(" · ", results.Select(Segment));
    }

    private static string Segment(RepoCommitResult r)
    {
        // Ordering matters: a push-only success has Committed false yet must still read as OK
        // pushed.
        if (r.Pushed)
            return $"{r.DisplayName} OK pushed";

        // Checked before Committed, so a commit whose push was rejected reads as FAIL with the
        // classified reason.
        if (r.PushFailure is { } kind)
            return $"{r.DisplayName} FAIL {PushFailureClassifier.Describe(kind)}";

        if (r.Committed)
            return $"{r.DisplayName} OK committed";

        // A failure with no error text is shown as "nothing to commit".
        var why = string.IsNullOrWhiteSpace(r.Error) ? "nothing to commit" : r.Error;
        return $"{r.DisplayName} FAIL {why}";
    }
}
