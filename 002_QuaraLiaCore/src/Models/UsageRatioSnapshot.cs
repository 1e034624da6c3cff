/*
 * Records, for one email and model at a moment, tokens used in a window against the change in
 * session and weekly utilization, with tokens per one percent and a validity flag, none of which
 * are computed here.
 */
namespace QuaraLia.Core.Models;

public class UsageRatioSnapshot
{
	public string Email { get; set; } = "";
	public string Model { get; set; } = "";
	public DateTime Timestamp { get; set; }
	public long TokensInWindow { get; set; }
	public double SessionUtilDelta { get; set; }
	public double WeeklyUtilDelta { get; set; }
	public double SessionTokensPer1Pct { get; set; }
	public double WeeklyTokensPer1Pct { get; set; }
	public bool IsValid { get; set; }
}
