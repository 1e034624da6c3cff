namespace QuaraLia.Core.Services;

/// <summary>
/// Classifies a failed `git push` (see GitHelper.ClassifyPushFailure) so the caller can show a
/// targeted recovery message instead of a generic error — pulled out of RepoCommitDialog's
/// inline HandlePushRejectionAsync. NonFastForward adds a force-push path there;
/// it is not retried automatically (rewriting shared history needs consent).
/// </summary>
public enum PushFailureKind
{
    /// <summary>
    /// Never retried automatically; a force push needs explicit user consent.
    /// </summary>
    NonFastForward,
    AuthenticationFailed,
    ProtectedBranch,
    Unknown,
}
