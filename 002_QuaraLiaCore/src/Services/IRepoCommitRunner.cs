using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Extracted from Admin's RepoCommitDialog commit+push pipeline:
/// stage-all → verify-staged-non-empty → AI commit message → commit → (optional) push.
///
/// Input is a <see cref="RepoCommitRequest"/> (replacing Admin's <c>(RepoEntry repo, Project project)</c>
/// ctor). Output is a <see cref="RepoCommitResult"/> carrying
/// the SAME three customLabel strings Admin built in its button handler — the runner produces the
/// LABEL STRING SOURCE; Admin still polls + appends lines.
///
/// Admin's dependencies — Core interfaces reach them in Core; Avalonia UI (ContentPanel/MessageDialogs/
/// InputDialog) deliberately stays in Admin (Core never grows an Avalonia dependency).
/// </summary>
public interface IRepoCommitRunner
{
    /// <summary>
    /// Steps run in order; an empty staged diff stops before a commit is made, and push is
    /// optional.
    /// </summary>
    Task<RepoCommitResult> RunAsync(RepoCommitRequest request, CancellationToken ct);
}
