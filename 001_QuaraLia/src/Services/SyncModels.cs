namespace QuaraLia.Services;

/// <summary>A settings section whose local and cloud copies were both changed.</summary>
public class SyncConflict
{
    /// <summary>
    /// Both timestamps refer to the section named by SectionName.
    /// </summary>
    public DateTime LocalTimestamp { get; set; }

    public DateTime CloudTimestamp { get; set; }

    public string SectionName { get; set; } = "";
}

/// <summary>Sync information about one machine.</summary>
public class MachineInfo
{
    public DateTime LastSyncAt { get; set; }

    public int SectionCount { get; set; }

    public string MachineName { get; set; } = "";
}
