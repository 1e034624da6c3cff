namespace QuaraLia.Core.Services;

/// <summary>What a macOS tool run produced: exit code, output streams, and whether it was killed on timeout.</summary>
internal sealed record MacProcessResult(int ExitCode, string Stdout, string Stderr, bool TimedOut);
