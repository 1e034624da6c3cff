/*
 * Commits and pushes one repository through injected git operations and a message generator. The
 * steps are: stage everything, read the staged diff, take the typed message or generate one,
 * compose it with the origin, commit, then push. The run stops at the first step that fails. Each
 * exit returns a result whose flags record how far it got. An empty staged set with unpushed
 * commits goes to a push-only path instead.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Staged, Committed and Pushed are set true only for steps that succeeded. Error and PushFailure
/// describe where the run stopped.
/// </summary>
public sealed class RepoCommitResult
{
    public required string DisplayName { get; init; }
    public bool            Staged      { get; init; }
    public bool            Committed   { get; init; }
    public bool            Pushed      { get; init; }
    public string?         CommitHash  { get; init; }
    public string?         Error       { get; init; }
    /// <summary>
    /// Set only when a push ran and failed.
    /// </summary>
    public PushFailureKind? PushFailure { get; init; }
}

/// <summary>
/// HasUnpushedCommits lets an empty staged set still push. Origin goes to
/// CommitOriginFormat.Compose.
/// </summary>
public sealed class RepoCommitRequest
{
    public required string        DisplayName        { get; init; }
    public required string        WorkingDirectory   { get; init; }
    public          string?       TypedMessage       { get; init; }
    public          string?       PushBranch         { get; init; }
    public          bool          HasUnpushedCommits { get; init; }
    public          CommitOrigin  Origin             { get; init; } = CommitOrigin.UserAllInOne;
}

public sealed class RepoCommitRunner : IRepoCommitRunner
{
    public const string CoAuthorTrailer = "Co-Authored-By: Claude <claude@commit-bot.example>";

    public const string StagedSetUnreadableError =
        "Could not read the staged changes — nothing was committed or pushed.";

    private readonly IRepoGitOps               _git;
    private readonly ICommitMessageGenerator   _generator;

    public RepoCommitRunner(IRepoGitOps git, ICommitMessageGenerator generator)
    {
        _git       = git;
        _generator = generator;
    }

    public async Task<RepoCommitResult> RunAsync(RepoCommitRequest request, CancellationToken ct)
    {
        var dir = request.WorkingDirectory;

        var stageFails = await _git.StageAllAsync(dir, ct);
        // Any count above zero stops before the diff is read, with Staged left false. A count of 3
        // gives "3 file(s) could not be staged."
        if (stageFails > 0)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Error       = $"{stageFails} file(s) could not be staged."
            };
        }

        var diff = await _git.GetStagedDiffAsync(dir, ct);
        if (diff is null)
        {
            // Distinct from an empty staged set: the probe could not say.
            // Acting on the unknown would be worse than stopping.
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged      = true,
                Error       = StagedSetUnreadableError
            };
        }
        // A whitespace-only diff counts as nothing staged.
        if (string.IsNullOrWhiteSpace(diff))
        {
            // Nothing new to commit, but earlier commits still get pushed.
            if (request.HasUnpushedCommits)
                return await PushOnlyAsync(request, ct);

            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged      = true,
                Error       = "Nothing staged to commit."
            };
        }

        // A typed message wins after trimming. A whitespace-only one falls through to generation,
        // which is given the staged diff.
        var message = request.TypedMessage?.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            message = (await _generator.GenerateAsync(dir, diff, ct))?.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                return new RepoCommitResult
                {
                    DisplayName = request.DisplayName,
                    Staged      = true,
                    Error       = "Message generation failed."
                };
            }
        }

        // Applied to typed and generated messages alike.
        var composed = CommitOriginFormat.Compose(message, request.Origin);

        // On success the output is kept as CommitHash. On failure it is appended to the error
        // text.
        var (commitOk, commitOutput) = await _git.CommitAsync(dir, composed, ct);
        if (!commitOk)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged      = true,
                Error       = "Commit failed: " + commitOutput
            };
        }
        // PushBranch may be null and is passed on unchanged.
        var (pushOk, pushError) = await _git.PushAsync(dir, request.PushBranch, ct);
        if (!pushOk)
        {
            // The commit already exists, so Committed stays true and the hash is kept. The raw
            // error and its classification let the summary show "push rejected — pull first".
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged      = true,
                Committed   = true,
                Pushed      = false,
                CommitHash  = commitOutput,
                Error       = pushError,
                PushFailure = PushFailureClassifier.Classify(pushError!)
            };
        }
        return new RepoCommitResult
        {
            DisplayName = request.DisplayName,
            Staged      = true,
            Committed   = true,
            Pushed      = true,
            CommitHash  = commitOutput
        };
    }

    private async Task<RepoCommitResult> PushOnlyAsync(RepoCommitRequest request, CancellationToken ct)
    {
        // No staging or commit happened on this path, so Staged and Committed stay false in both
        // results.
        var (ok, error) = await _git.PushAsync(request.WorkingDirectory, request.PushBranch, ct);
        if (!ok)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Pushed      = false,
                Error       = error,
                PushFailure = PushFailureClassifier.Classify(error!)
            };
        }
        return new RepoCommitResult { DisplayName = request.DisplayName, Pushed = true };
    }
}
