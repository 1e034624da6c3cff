namespace QuaraLia.Core.Models;

/// <summary>
/// Version starts at 1 and Entries starts empty.
/// </summary>
public class VaultData
{
    public int Version { get; set; } = 1;
    public List<VaultEntry> Entries { get; set; } = [];

    /// <summary>
    /// True once this client has received vault data from the cloud.
    /// </summary>
    public bool HasReceivedCloudData { get; set; }
}
