namespace QuaraLia.Core.Mesh;

/// <summary>Decides whether a chat is hosted on another machine and what marker text to show for it.</summary>
public static class ChatHostMarker
{
    /// <summary>
    /// A null or empty host id always counts as local. Otherwise the comparison is ordinal and
    /// case-sensitive, and a null ownMachineId makes any host remote.
    /// </summary>
    public static bool IsRemote(string? hostMachineId, string? ownMachineId)
        => !string.IsNullOrEmpty(hostMachineId)
           && !string.Equals(hostMachineId, ownMachineId, StringComparison.Ordinal);

    public static string? MarkerText(string? hostMachineId, string? hostMachineName, string? ownMachineId)
    {
        if (!IsRemote(hostMachineId, ownMachineId))
            return null;
        // A blank or whitespace-only name falls back to showing the raw host id.
        if (!string.IsNullOrWhiteSpace(hostMachineName))
            return hostMachineName;
        return hostMachineId;
    }
}
