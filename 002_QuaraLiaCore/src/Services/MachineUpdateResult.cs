/*
 * Bundles one machine update result: its outcome, current and available version strings, and a
 * message.
 */
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

public sealed record MachineUpdateResult(
	MachineUpdateOutcome Outcome,
	string CurrentVersion,
	string AvailableVersion,
	string Message);
