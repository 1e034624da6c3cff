/*
 * Reports whether a command-line dependency is installed, along with its executable path and
 * version.
 */
namespace QuaraLia.Core.Services;

public record CliDependencyStatus(bool IsInstalled, string ExePath, string Version);
