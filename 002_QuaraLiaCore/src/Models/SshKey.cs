namespace QuaraLia.Core.Models;

/// <summary>
/// A stored SSH key. The private key and passphrase live in the secret vault under the two secret
/// names; the public copy handed to callers leaves those names out.
/// </summary>
public class SshKey
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PublicKey { get; set; }
    public bool HasPassphrase { get; set; }
    public string? KeyType { get; set; }
    public string? Fingerprint { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Null until the key has a server-side counterpart.</summary>
    public int? ServerSshKeyId { get; set; }

    public string? PrivateKeySecretName { get; set; }
    public string? PassphraseSecretName { get; set; }
}
