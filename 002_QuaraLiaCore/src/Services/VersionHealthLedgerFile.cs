namespace QuaraLia.Core.Services;

/// <summary>The version-health JSON file.</summary>
public class VersionHealthLedgerFile
{
    public List<VersionHealthRecord> Versions { get; set; } = new();
}
