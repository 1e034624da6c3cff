/*
 * Immutable pair of a success flag and a message text.
 */
namespace QuaraLia.Core.Services;

public record SshTestResult(bool Success, string Message);
