/*
 * Settings for an S3-compatible storage connection; every string field defaults to empty rather
 * than null, except PathPrefix, which stays null when unset.
 */
namespace QuaraLia.Core.Models;

public class S3ConnectionConfig
{
    public bool Enabled { get; set; }
    public string Endpoint { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string AccessKeyId { get; set; } = string.Empty;
    public string? PathPrefix { get; set; }
    public bool ForcePathStyle { get; set; }
    public bool Validated { get; set; }
    public DateTime? ValidatedAt { get; set; }
}
