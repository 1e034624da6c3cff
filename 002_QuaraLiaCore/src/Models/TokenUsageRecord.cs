namespace QuaraLia.Core.Models;

/// <summary>
/// One turn's token usage, as written to the per-day token-stats files.
/// </summary>
public class TokenUsageRecord
{
    public DateTime Timestamp { get; set; }
    public string? ChatId { get; set; }
    public string? SubChatTitle { get; set; }
    public string ProjectPath { get; set; } = "";
    public string? ProjectName { get; set; }
    public string? Model { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheCreationTokens { get; set; }
    public long ReasoningTokens { get; set; }
    public TokenUsageRecordType RecordType { get; set; }
    /// <summary>Machine that ran the turn; null on records written before attribution.</summary>
    public string? MachineId { get; set; }
    /// <summary>Account the turn was billed to; null on records written before attribution.</summary>
    public string? AccountEmail { get; set; }

    /// <summary>Input, output, cache-read and cache-creation tokens together.</summary>
    public long TotalTokens => InputTokens + OutputTokens + CacheReadTokens + CacheCreationTokens;
}
