namespace QuaraLia.Core.Services;

/// <summary>A one-shot Claude CLI run exited with a non-zero code.</summary>
public sealed class ClaudeCliExitException : Exception
{
    public int ExitCode { get; }
    public string Stderr { get; }
    public string Stdout { get; }

    public ClaudeCliExitException(int exitCode, string stderr, string stdout)
        : base($"Claude CLI exited with code {exitCode}: {(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim()}")
    {
        ExitCode = exitCode;
        Stderr = stderr ?? "";
        Stdout = stdout ?? "";
    }
}
