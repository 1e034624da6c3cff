namespace QuaraLia.Core.Services;

/// <summary>An SSH connection as the cloud SSH API sends and takes it.</summary>
public class SshConnectionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public string AuthMethod { get; set; } = "";
    public int? SshKeyId { get; set; }
    public bool IsOwner { get; set; }
    public string? OwnerEmail { get; set; }
    public List<SshConnectionShareEntry>? SharedWith { get; set; }
    public string? KnownHostFingerprint { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
