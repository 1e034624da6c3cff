using System;
using System.Collections.Generic;

namespace QuaraLia.ViewModels;

public static class ReviewDirectoryResolver
{
    /// <summary>
    /// Picks the directory a review runs in. When all files belong to a
    /// single repository and none lies outside a repository, that
    /// repository's root is used unless the working directory already
    /// resolves to it; otherwise the working directory is kept.
    /// </summary>
    public static string ResolveReviewDirectory(
        IReadOnlyList<string> gitRoots,
        int nonGitFileCount,
        string workingDirectory,
        Func<string, string> findGitRoot)
    {
        var reviewDirectory = workingDirectory;

        // Several roots, no root, or any file outside a repository keeps the working directory.
        if (gitRoots.Count == 1 && nonGitFileCount == 0)
        {
            var soleRoot = gitRoots[0];

            // An empty working directory skips the lookup; the null root never matches, so the
            // sole root is used.
            var workingRoot = string.IsNullOrEmpty(workingDirectory)
                ? null
                : findGitRoot(workingDirectory);

            // Compared case-insensitively, so paths differing only in case count as the same root.
            if (!string.Equals(soleRoot, workingRoot, StringComparison.OrdinalIgnoreCase))
                reviewDirectory = soleRoot;
        }

        return reviewDirectory;
    }
}
