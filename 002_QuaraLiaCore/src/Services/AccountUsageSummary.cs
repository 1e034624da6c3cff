namespace QuaraLia.Core.Services;

/// <summary>
/// Token usage by account email; the unattributed row gathers records that carry none.
/// </summary>
public class AccountUsageSummary
{
    public string AccountEmail { get; set; } = "";
    public bool IsAttributed { get; set; }
    public long TotalInput { get; set; }
    public long TotalOutput { get; set; }
    public long TotalCacheRead { get; set; }
    public long TotalCacheCreation { get; set; }
    public int TurnCount { get; set; }
    public long TotalTokens => TotalInput + TotalOutput + TotalCacheRead + TotalCacheCreation;
}
