namespace QuaraLia.Services;

using System;
using System.Linq;

/// <summary>
/// Surfacing gate and message composition for the supervisor give-up callback. Pure and
/// stateless so the decision is unit-testable without WPF. Live in-process is a working mode,
/// not an error, so the notice is informational only.
/// <see cref="ComposeBannerMessage"/> is the one place the notice text is composed.
/// </summary>
public static class HeadlessGiveUpNotice
{
	/// <summary>
	/// A give-up is informational (live in-process is a working mode), so every give-up is
	/// surfaced — kept a predicate for test determinism.
	/// </summary>
	public static bool ShouldSurface(string? detail) => true;

	/// <summary>
	/// Builds the single one-line notice. <paramref name="detail"/> is the optional supervisor
	/// reason; it is trimmed and its internal whitespace collapsed, then placed between
	/// "Claude Code Manager: " and " Chat is unaffected." With no usable detail the notice reads
	/// "Claude Code Manager is unavailable — chat is unaffected."
	/// </summary>
	/// <param name="detail">Optional supervisor give-up reason; null/empty/whitespace = bare give-up.</param>
	/// <returns>The composed notice line.</returns>
	public static string ComposeBannerMessage(string? detail)
	{
		string reason = Normalize(detail);
		// Supervisor reasons end with a full stop, giving e.g. "Claude Code Manager: The headless
		// host executable was not found. Chat is unaffected."
		return string.IsNullOrEmpty(reason)
			? "Claude Code Manager is unavailable — chat is unaffected."
			: "Claude Code Manager: " + reason + " Chat is unaffected.";
	}

	/// <summary>Trim and collapse internal whitespace runs to single spaces; empty for null/whitespace.</summary>
	private static string Normalize(string? detail)
	{
		if (string.IsNullOrWhiteSpace(detail))
		{
			return "";
		}

		// Split on any whitespace run (spaces, tabs, newlines) and rejoin with single spaces, so a
		// multi-sentence reason renders as one readable line.
		string[] parts = detail.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
		return string.Join(' ', parts);
	}
}
