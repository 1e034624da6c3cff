/*
 * Pairs the local and cloud timestamps for one named section.
 */
namespace QuaraLia.Services;

public class SyncConflict
{
	public DateTime LocalTimestamp { get; set; }
	public DateTime CloudTimestamp { get; set; }
	public string SectionName { get; set; } = "";
}
