/*
 * Sorts git push stderr into a failure kind using case-insensitive substring checks. The checks
 * are tried in a fixed order: non-fast-forward, then authentication, then protected branch, with
 * Unknown as the fallback. Describe turns a kind into the short text that the summary line shows.
 */
namespace QuaraLia.Core.Services;

public static class PushFailureClassifier
{
    public static PushFailureKind Classify(string stderr)
    {
        // Null or empty stderr gives Unknown, so callers may pass a missing error.
        if (string.IsNullOrEmpty(stderr))                                                                                                    return PushFailureKind.Unknown;
        // The first group that matches wins. Text that contains both "fetch first" and "Permission
        // denied" is therefore NonFastForward.
        if (stderr.Contains("non-fast-forward",             StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("remote contains work",         StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("Updates were rejected because the remote", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("fetch first",                  StringComparison.OrdinalIgnoreCase))                                             return PushFailureKind.NonFastForward;
        // This runs before the protected-branch group, so "Permission denied to user" becomes
        // AuthenticationFailed even though it also contains "denied to".
        if (stderr.Contains("authentication failed",        StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("could not read Username",      StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("could not read Password",      StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("Permission denied",            StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("fatal: Authentication",        StringComparison.OrdinalIgnoreCase))                                             return PushFailureKind.AuthenticationFailed;
        // "refusing to update" counts only when "checked out" is absent. Otherwise it falls
        // through to Unknown unless another phrase matches.
        if (stderr.Contains("protected branch",             StringComparison.OrdinalIgnoreCase) ||
            (stderr.Contains("refusing to update",          StringComparison.OrdinalIgnoreCase) &&
             !stderr.Contains("checked out",                StringComparison.OrdinalIgnoreCase)) ||
            stderr.Contains("denied to",                    StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("pre-receive hook declined",    StringComparison.OrdinalIgnoreCase))                                             return PushFailureKind.ProtectedBranch;
        return PushFailureKind.Unknown;
    }

    /// <summary>
    /// Every kind not listed, including Unknown, reads "push failed".
    /// </summary>
    public static string Describe(PushFailureKind kind) => kind switch
    {
        PushFailureKind.NonFastForward      => "push rejected — pull first",
        PushFailureKind.AuthenticationFailed => "push rejected — authentication failed",
        PushFailureKind.ProtectedBranch     => "push rejected — protected branch",
        _                                   => "push failed"
    };
}
