namespace QuaraLia.Core.Services;

/// <summary>One repo's outcome from an AI Commit run. <see cref="DisplayName"/> is echoed
/// back from the request so callers key results without re-deriving it.</summary>
public sealed class RepoCommitResult
{
    public required string DisplayName { get; init; }

    /// <summary><c>StageAllAsync</c> reported zero failures.</summary>
    public bool Staged { get; init; }
    public bool Committed { get; init; }
    public bool Pushed { get; init; }

    /// <summary>Commit output when <see cref="Committed"/>; null otherwise.</summary>
    public string? CommitHash { get; init; }

    public string? Error { get; init; }

    /// <summary>Set when the push failed, classified from the push diagnostics.
    /// Filled by <see cref="RepoCommitRunner"/>, which sees the stderr.</summary>
    public PushFailureKind? PushFailure { get; init; }
}

/// <summary>One repo's request into the runner, keyed by its display name.</summary>
public sealed class RepoCommitRequest
{
    public required string DisplayName { get; init; }

    /// <summary>Resolved repository path.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>Non-empty → the message is used as typed, no message generation.
    /// Blank → the generator writes one.</summary>
    public string? TypedMessage { get; init; }

    /// <summary>Branch determination is the caller's job; the runner
    /// pushes this branch or the remote default when null.</summary>
    public string? PushBranch { get; init; }

    /// <summary>Set by the caller when there are local commits not yet pushed. A clean repo
    /// ahead of its upstream still has work to push, so nothing staged is a push-only outcome,
    /// not a "nothing to commit" error.</summary>
    public bool HasUnpushedCommits { get; init; }
}

/// <summary>
/// The AI Commit pipeline for a single repository. <see cref="MultiRepoCommitOrchestrator"/>
/// owns batch iteration: pass one <see cref="RepoCommitRequest"/> for the single-repo path.
///
/// <para>Per-repo sequence: <c>StageAllAsync</c> → <c>GetStagedDiffAsync</c> → message
/// (generated OR the caller's typed one) → co-author trailer → <c>CommitAsync</c> →
/// <c>PushAsync</c>.</para>
/// </summary>
public sealed class RepoCommitRunner : IRepoCommitRunner
{
    /// <summary>
    /// The single definition of the attribution trailer appended to every commit message.
    /// </summary>
    public const string CoAuthorTrailer = "Co-Authored-By: Claude <claude@commits.example>";

    private readonly IRepoGitOps _git;
    private readonly ICommitMessageGenerator _generator;

    public RepoCommitRunner(IRepoGitOps git, ICommitMessageGenerator generator)
    {
        _git = git;
        _generator = generator;
    }

    public async Task<RepoCommitResult> RunAsync(RepoCommitRequest request, CancellationToken ct)
    {
        var dir = request.WorkingDirectory;

        // The count of files that could not be staged; any non-zero value stops the run before a
        // diff or commit.
        var failedToStage = await _git.StageAllAsync(dir, ct);
        if (failedToStage > 0)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Error = $"{failedToStage} file(s) could not be staged.",
            };
        }

        var diff = await _git.GetStagedDiffAsync(dir, ct);
        if (diff is null)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged = true,
                Error = "Could not read the staged changes — nothing was committed or pushed.",
            };
        }
        // A whitespace-only diff counts as nothing staged.
        if (string.IsNullOrWhiteSpace(diff))
        {
            // Nothing staged is not the same as nothing to send: a repo can be ahead of its
            // upstream with a clean tree.
            if (request.HasUnpushedCommits)
                return await PushOnlyAsync(request, ct);

            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged = true,
                Error = "Nothing staged to commit.",
            };
        }

        // A typed message of only whitespace is treated as blank, so the generator runs instead.
        var message = request.TypedMessage?.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            // Generation path only — a typed message makes zero calls here.
            message = (await _generator.GenerateAsync(dir, diff, ct))?.Trim();
            // A null or blank generated message ends the run with nothing committed; no empty
            // commit is attempted.
            if (string.IsNullOrWhiteSpace(message))
            {
                return new RepoCommitResult
                {
                    DisplayName = request.DisplayName,
                    Staged = true,
                    Error = "Message generation failed.",
                };
            }
        }

        // The generator never writes its own trailer, so the trailer goes on here, its single source.
        var finalMessage = $"{message}\n\n{CoAuthorTrailer}";

        // On success the commit output becomes CommitHash; on failure it becomes part of the error
        // text.
        var (committed, commitOutput) = await _git.CommitAsync(dir, finalMessage, ct);
        if (!committed)
        {
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged = true,
                Error = "Commit failed: " + commitOutput,
            };
        }

        var (pushed, pushDiag) = await _git.PushAsync(dir, request.PushBranch, ct);
        if (!pushed)
        {
            // The commit already exists locally, so Committed stays true even though the push
            // failed; retrying only needs a push.
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Staged = true,
                Committed = true,
                Pushed = false,
                CommitHash = commitOutput,
                Error = pushDiag,
                PushFailure = PushFailureClassifier.Classify(pushDiag),
            };
        }

        return new RepoCommitResult
        {
            DisplayName = request.DisplayName,
            Staged = true,
            Committed = true,
            Pushed = true,
            CommitHash = commitOutput,
        };
    }

    private async Task<RepoCommitResult> PushOnlyAsync(RepoCommitRequest request, CancellationToken ct)
    {
        var (pushed, pushDiag) = await _git.PushAsync(request.WorkingDirectory, request.PushBranch, ct);
        if (!pushed)
        {
            // Staged and Committed stay false: no new commit was made in the push-only path.
            return new RepoCommitResult
            {
                DisplayName = request.DisplayName,
                Pushed = false,
                Error = pushDiag,
                PushFailure = PushFailureClassifier.Classify(pushDiag),
            };
        }

        return new RepoCommitResult
        {
            DisplayName = request.DisplayName,
            Pushed = true,
        };
    }
}
