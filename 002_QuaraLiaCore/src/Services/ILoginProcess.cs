namespace QuaraLia.Core.Services;

/// <summary>The <c>claude</c> login child a node login drives: line events, stdin, exit.</summary>
public interface ILoginProcess : IDisposable
{
    event Action<string>? StdoutLine;
    event Action<string>? StderrLine;
    event Action? Exited;

    bool HasExited { get; }
    int ExitCode { get; }

    Task StartAsync(CancellationToken ct);
    Task WriteStdinLineAsync(string line);
    /// <summary>Waits until the output streams have been read to their end.</summary>
    Task WaitForDrainAsync();
    void Kill();
}
