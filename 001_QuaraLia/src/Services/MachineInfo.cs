/*
 * Holds one machine's last sync time, section count and machine name.
 */
namespace QuaraLia.Services;

public class MachineInfo
{
	public DateTime LastSyncAt { get; set; }
	public int SectionCount { get; set; }
	public string MachineName { get; set; } = "";
}
