/*
 * Describes a command-line process to launch with a timeout, and the outcome: whether it started,
 * any start error, timeout, exit code and captured output.
 */
namespace QuaraLia.Core.Services;

public sealed record CliProcessSpec(
    string FileName,
    string Arguments,
    TimeSpan Timeout,
    bool CreateNoWindow = true,
    string? WorkingDirectory = null);

public sealed record CliProcessResult(
    bool Started,
    Exception? StartError,
    bool TimedOut,
    bool Exited,
    int ExitCode,
    string StdOut = "",
    string StdErr = "");
