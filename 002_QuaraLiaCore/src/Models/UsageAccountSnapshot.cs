/*
 * Holds the latest usage state for one account by email: utilization and reset times for four
 * usage windows, plus fetch status such as loaded, online and rate-limited flags, consecutive
 * failures, last error and when rate limiting ends. CopyFrom overwrites each property in place
 * from another snapshot, so an existing instance can be refreshed rather than replaced.
 */
namespace QuaraLia.Core.Models;

public class UsageAccountSnapshot
{
	public string Email { get; set; } = "";
	public double SessionUtilization { get; set; }
	public DateTime? SessionResetsAt { get; set; }
	public double WeeklyUtilization { get; set; }
	public DateTime? WeeklyResetsAt { get; set; }
	public double DailyUtilization { get; set; }
	public DateTime? DailyResetsAt { get; set; }
	public double SonnetUtilization { get; set; }
	public DateTime? SonnetResetsAt { get; set; }
	public bool IsLoaded { get; set; }
	/// <summary>
	/// IsOnline starts true while the other flags start false.
	/// </summary>
	public bool IsOnline { get; set; } = true;
	public bool IsRateLimited { get; set; }
	public int ConsecutiveFailures { get; set; }
	public DateTime? LastFetchedAt { get; set; }
	public UsageFetchError? LastError { get; set; }
	public int? LastErrorStatusCode { get; set; }
	public DateTime? RateLimitedUntilUtc { get; set; }

	/// <summary>Copies every field of <paramref name="other"/> onto this instance.</summary>
	public void CopyFrom(UsageAccountSnapshot other)
	{
		// other is read without a null check, so a null argument throws on this first access.
		Email = other.Email;
		SessionUtilization = other.SessionUtilization;
		SessionResetsAt = other.SessionResetsAt;
		WeeklyUtilization = other.WeeklyUtilization;
		WeeklyResetsAt = other.WeeklyResetsAt;
		DailyUtilization = other.DailyUtilization;
		DailyResetsAt = other.DailyResetsAt;
		SonnetUtilization = other.SonnetUtilization;
		SonnetResetsAt = other.SonnetResetsAt;
		IsLoaded = other.IsLoaded;
		IsOnline = other.IsOnline;
		IsRateLimited = other.IsRateLimited;
		ConsecutiveFailures = other.ConsecutiveFailures;
		LastFetchedAt = other.LastFetchedAt;
		LastError = other.LastError;
		LastErrorStatusCode = other.LastErrorStatusCode;
		RateLimitedUntilUtc = other.RateLimitedUntilUtc;
	}
}
