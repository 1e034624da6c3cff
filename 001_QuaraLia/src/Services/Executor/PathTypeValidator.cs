using System;
using System.IO;

namespace QuaraLia.Services.Executor
{
    /// <summary>
    /// Path validation wrapped around the SandboxPathValidator containment check.
    /// Guards against traversal escapes, Windows device paths, UNC shares, and NTFS ADS.
    /// </summary>
    public static class PathTypeValidator
    {
        /// <summary>
        /// Cheap textual checks run first, and only the containment step resolves the path. The
        /// device-prefix test must stay before the plain "\\" UNC test, or those paths would get
        /// the UNC message. A path is returned only when IsValid is true.
        /// </summary>
        public static (bool IsValid, string? ValidatedPath, string? Rejection) Validate(
            string rawPath, string projectRoot)
        {
            // Reject null / whitespace before anything else.
            if (string.IsNullOrWhiteSpace(rawPath))
                return (false, null, "Path is empty or whitespace.");

            // Reject flag-like prefixed paths.
            if (rawPath.StartsWith('-'))
                return (false, null, "Path must not start with a dash.");

            // Reject any directory-traversal segment.
            var segments = rawPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            // Only exact ".." segments match. Both separators are split on, so "a\..\b" and
            // "a/../b" are both caught.
            if (Array.Exists(segments, s => s == ".."))
                return (false, null, "Path must not contain '..' segments.");

            // Win32 device namespace — reject before SandboxPathValidator sees it.
            if (rawPath.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                rawPath.StartsWith(@"\\.\", StringComparison.Ordinal) ||
                rawPath.StartsWith(@"\\??\", StringComparison.Ordinal))
                return (false, null, @"Win32 device namespace paths are not allowed.");

            // UNC paths (\\server\share or //server/share).
            if (rawPath.StartsWith(@"\\", StringComparison.Ordinal) ||
                rawPath.StartsWith("//", StringComparison.Ordinal))
                return (false, null, "UNC paths are not allowed.");

            // Drive-relative paths: "C:foo" (no root separator after colon).
            // Absolute paths like "C:\foo" pass through to SandboxPathValidator.
            if (rawPath.Length >= 2 && rawPath[1] == ':')
            {
                // Any path whose second char is ':' enters this branch. "C:" and "C:foo" are
                // rejected here, while "C:\foo" and "C:/foo" pass on.
                if (rawPath.Length < 3 || (rawPath[2] != '\\' && rawPath[2] != '/'))
                    return (false, null, "Drive-relative paths are not allowed (use absolute paths).");
            }

            // Primary containment — delegates to SandboxPathValidator.
            var (isValid, validatedPath, rejection) =
                SandboxPathValidator.Validate(rawPath, projectRoot);
            // SandboxPathValidator's own rejection text is returned unchanged.
            if (!isValid)
                return (false, null, rejection);

            // Secondary: NTFS ADS check — any segment with a ':' after position 0 (drive letter).
            // validatedPath is absolute; check every path component.
            if (HasNtfsAds(validatedPath!))
                return (false, null, "NTFS alternate data streams are not allowed.");

            return (true, validatedPath, null);
        }

        /// <summary>
        /// Example: "C:\proj\a.txt:s" splits into "C:", "proj" and "a.txt:s". The last part holds
        /// ':', so this returns true.
        /// </summary>
        private static bool HasNtfsAds(string canonicalPath)
        {
            var parts = canonicalPath.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // First part may be "C:" bare drive root — skip exactly that.
                if (i == 0 && part.Length == 2 && part[1] == ':')
                    continue;
                // The check is not limited to Windows, so on any host a ':' in a later path
                // component is rejected.
                if (part.Contains(':'))
                    return true;
            }
            return false;
        }
    }
}
