/*
 * Result of resolving an abstract tool: whether it was found, the command parts, a denial reason
 * and whether the denial is a security event.
 */
namespace QuaraLia.Services.Executor;

public record AbstractToolResolution(bool Found, string? FileName, List<string>? ArgumentList, string? DenialReason, bool IsSecurityEvent, bool IsProjectLocal = false);
