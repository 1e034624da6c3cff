namespace QuaraLia.Core.Services;

/// <summary>A one-shot Claude CLI run hit its own deadline; the process tree was killed.</summary>
public sealed class ClaudeCliTimeoutException : TimeoutException
{
    public int TimeoutSeconds { get; }
    public string Stage { get; }

    public ClaudeCliTimeoutException(int timeoutSeconds, string stage)
        : base($"Claude CLI timed out after {timeoutSeconds}s ({stage}).")
    {
        TimeoutSeconds = timeoutSeconds;
        Stage = stage;
    }
}
