namespace QuaraLia.Core.Services;

/// <summary>A macOS tool (osascript, screencapture, pbcopy ...) failed.</summary>
public class MacToolException : Exception
{
    public string Tool { get; }
    public int ExitCode { get; }

    public MacToolException(string tool, int exitCode, string message) : base(message)
    {
        Tool = tool;
        ExitCode = exitCode;
    }
}
