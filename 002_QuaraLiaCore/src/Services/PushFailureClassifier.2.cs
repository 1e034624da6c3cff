namespace QuaraLia.Core.Services;

/// <summary>
/// Maps raw <c>git push</c> stderr onto a <see cref="PushFailureKind"/>.
///
/// <para>Classified from stderr, never the exit code.</para>
/// </summary>
public static class PushFailureClassifier
{
    /// <summary>
    /// Order matters: auth and non-fast-forward wording can co-occur in some forges,
    /// and a non-fast-forward push is the one that has a one-click resolution.
    /// </summary>
    public static PushFailureKind Classify(string stderr)
    {
        if (string.IsNullOrEmpty(stderr))
        {
            return PushFailureKind.Unknown;
        }

        // Non-fast-forward is matched before auth so mixed output gets the pull-first resolution.
        if (stderr.Contains("non-fast-forward", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("remote contains work", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("Updates were rejected because the remote", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("fetch first", StringComparison.OrdinalIgnoreCase))
        {
            return PushFailureKind.NonFastForward;
        }

        if (stderr.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("could not read Username", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("could not read Password", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("fatal: Authentication", StringComparison.OrdinalIgnoreCase))
        {
            return PushFailureKind.AuthenticationFailed;
        }

        // Checked last, so a message such as "Permission denied to ..." is already classified as
        // authentication above.
        if (stderr.Contains("protected branch", StringComparison.OrdinalIgnoreCase) ||
            // "refusing to update checked out branch" is a LOCAL failure and must fall through to Unknown.
            (stderr.Contains("refusing to update", StringComparison.OrdinalIgnoreCase) &&
                !stderr.Contains("checked out", StringComparison.OrdinalIgnoreCase)) ||
            stderr.Contains("denied to", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("pre-receive hook declined", StringComparison.OrdinalIgnoreCase))
        {
            return PushFailureKind.ProtectedBranch;
        }

        return PushFailureKind.Unknown;
    }

    /// <summary>
    /// Short user-visible wording.
    /// </summary>
    public static string Describe(PushFailureKind kind) => kind switch
    {
        PushFailureKind.NonFastForward      => "push rejected — pull first",
        PushFailureKind.AuthenticationFailed => "push rejected — authentication failed",
        PushFailureKind.ProtectedBranch     => "push rejected — protected branch",
        _                                    => "push failed",
    };
}
