namespace QuaraLia.Core.Services;

/// <summary>A cmd.exe shim whose Node entry point could not be resolved; launching it is refused.</summary>
public sealed class ClaudeCliShimRefusedException : InvalidOperationException
{
    public ClaudeCliShimRefusedException(string message) : base(message) { }
}
