/*
 * Validates a raw path argument in two stages. Lexical checks come first, so each rejection gets a
 * specific reason. SandboxPathValidator then produces the canonical candidate, which must contain
 * no colon beyond a leading drive letter.
 */
namespace QuaraLia.Services.Executor;

public static class PathTypeValidator
{
    public static (bool IsValid, string? CanonicalPath, string? Reason) Validate(string rawPath, string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
            return (false, null, "Path is empty or whitespace.");

        // A leading dash is rejected so the path cannot be read as a command-line option.
        if (rawPath.StartsWith('-'))
            return (false, null, "Path must not start with a dash.");

        // Splits on both slash kinds, so "a\\..\\b" and "a/../b" are both caught.
        string[] segments = rawPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (Array.Exists(segments, s => s == ".."))
            return (false, null, "Path must not contain '..' segments.");

        // These device-namespace prefixes are checked before the plain UNC prefix, which would
        // also match them.
        if (rawPath.StartsWith("\\\\?\\", StringComparison.Ordinal)
            || rawPath.StartsWith("\\\\.\\", StringComparison.Ordinal)
            || rawPath.StartsWith("\\\\??\\", StringComparison.Ordinal))
        {
            return (false, null, "Win32 device namespace paths are not allowed.");
        }

        if (rawPath.StartsWith("\\\\", StringComparison.Ordinal) || rawPath.StartsWith("//", StringComparison.Ordinal))
            return (false, null, "UNC paths are not allowed.");

        // "C:foo" is rejected, while "C:\\foo" and "C:/foo" go on to the sandbox check.
        if (rawPath.Length >= 2 && rawPath[1] == ':')
        {
            if (rawPath.Length < 3 || (rawPath[2] != '\\' && rawPath[2] != '/'))
                return (false, null, "Drive-relative paths are not allowed (use absolute paths).");
        }

        (bool sandboxValid, string? candidate, string? sandboxReason) = SandboxPathValidator.Validate(rawPath, projectRoot);
        if (!sandboxValid)
            return (false, null, sandboxReason);

        // The candidate is non-null here because the sandbox check passed.
        if (HasNtfsAds(candidate!))
            return (false, null, "NTFS alternate data streams are not allowed.");

        return (true, candidate, null);
    }

    private static bool HasNtfsAds(string canonicalPath)
    {
        string[] segments = canonicalPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < segments.Length; i++)
        {
            string seg = segments[i];
            // A first segment like "C:" is the drive, not a stream. For example,
            // "C:\\proj\\a.txt:s" fails on "a.txt:s".
            if (i == 0 && seg.Length == 2 && seg[1] == ':')
                continue;

            if (seg.Contains(':'))
                return true;
        }

        return false;
    }
}
