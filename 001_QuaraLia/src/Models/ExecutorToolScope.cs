using System.IO;

namespace QuaraLia.Models;

/// <summary>
/// Describes the scope boundaries for an agent's tool calls.
/// </summary>
/// <param name="ProjectRoot">The agent's project directory path.</param>
/// <param name="Identity">Human-readable agent identity.</param>
public record ExecutorToolScope(string ProjectRoot, string Identity)
{
    // Validate ProjectRoot is absolute and normalize it.
    public string ProjectRoot { get; } = Normalize(ProjectRoot);

    public string Identity { get; } = Identity;

    private static string Normalize(string projectRoot)
    {
        // Relative input is rejected instead of being resolved against the process's current
        // directory.
        if (!Path.IsPathRooted(projectRoot))
        {
            throw new ArgumentException("ProjectRoot must be an absolute path");
        }

        // Collapses "." and ".." segments, e.g. C:\work\app\..\lib becomes C:\work\lib.
        return Path.GetFullPath(projectRoot);
    }
}
