namespace QuaraLia.Core.Models;

/// <summary>
/// One rung of the Claude model ladder: the value handed to the CLI's <c>--model</c> and its rank
/// (higher is stronger).
/// </summary>
public sealed record ModelRung(string CliValue, int Rank);
