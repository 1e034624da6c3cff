namespace QuaraLia.Core.Services;

/// <summary>An SSH key as the cloud SSH API sends and takes it (the private part travels apart).</summary>
public class SshKeyDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? PublicKey { get; set; }
    public string? KeyType { get; set; }
    public string? Fingerprint { get; set; }
    public bool IsPasswordProtected { get; set; }
    public bool IsClientEncrypted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
