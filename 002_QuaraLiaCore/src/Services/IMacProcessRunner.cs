namespace QuaraLia.Core.Services;

/// <summary>Runs one macOS tool (binary + argument array, optional UTF-8 stdin) under a timeout.</summary>
internal interface IMacProcessRunner
{
    Task<MacProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, string? stdinUtf8, TimeSpan timeout, CancellationToken ct);
}
