namespace QuaraLia.Core.Models;

/// <summary>
/// A Claude account saved for switching: its email, subscription type and the credentials
/// encrypted for this user (never kept in plain text).
/// </summary>
public class ClaudeAccount
{
    public string Email { get; set; } = "";
    public string? SubscriptionType { get; set; }
    public string CredentialsProtected { get; set; } = "";
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
}
