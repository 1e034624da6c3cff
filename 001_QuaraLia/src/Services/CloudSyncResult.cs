namespace QuaraLia.Services;

/// <summary>The outcome of a cloud sync run (SyncRunReport.Build): success, the failed sections and a summary line.</summary>
public sealed class CloudSyncResult
{
    public bool Success { get; init; }
    public bool ChatHistoryFailed { get; init; }
    public string[] Failures { get; init; } = Array.Empty<string>();
    public string Summary { get; init; } = "";
}
