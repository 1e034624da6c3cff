using System.Security.Cryptography;
using System.Text;

namespace QuaraLia.Core.Models;

/// <summary>
/// Ties an inbox notification to what it asks about: a team question on a backlog feature, or a
/// sub-chat escalation, and the question itself, so that answering it can suppress the queued copies.
/// </summary>
public sealed record InboxCorrelation(
    InboxSourceKind SourceKind,
    string? FeatureId,
    string? EscalationSessionId,
    string? QuestionId = null)
{
    /// <summary>A stable id for one question: the head of the SHA-256 of its anchor (feature or session id) and its text.</summary>
    public static string MakeQuestionId(string? anchorId, string? question)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{anchorId}|{question?.Trim()}"));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
