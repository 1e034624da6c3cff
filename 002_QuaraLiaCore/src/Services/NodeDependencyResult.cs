/*
 * Bundles an outcome, a version string and a message into one immutable record with value
 * equality.
 */
namespace QuaraLia.Core.Services;

public sealed record NodeDependencyResult(NodeDependencyOutcome Outcome, string Version, string Message);
