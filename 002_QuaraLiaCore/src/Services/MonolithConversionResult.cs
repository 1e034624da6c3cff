namespace QuaraLia.Core.Services;

/// <summary>What converting oversized monolithic chats found and did.</summary>
public sealed class MonolithConversionResult
{
    public bool Applied { get; init; }
    public int CandidateCount { get; init; }
    public long CandidateTotalBytes { get; init; }
    public List<MonolithCandidate> Candidates { get; init; } = new();
    /// <summary>Ids of the chats converted.</summary>
    public List<string> Converted { get; init; } = new();
    /// <summary>Ids of the chats whose conversion failed.</summary>
    public List<string> Failed { get; init; } = new();
}
