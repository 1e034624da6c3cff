namespace QuaraLia.Core.Services;

/// <summary>One row of a connection's share list on the cloud SSH API.</summary>
public class SshConnectionShareEntry
{
    public int ShareId { get; set; }
    public string UserId { get; set; } = "";
    public string? Email { get; set; }
}
