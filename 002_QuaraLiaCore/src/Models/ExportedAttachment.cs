using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// One exported message attachment, keyed by its media reference id.
/// When the original bytes were shipped they travel inline in ContentBase64;
/// otherwise ContentBase64 is null and Reason states why they were left out.
/// </summary>
public sealed class ExportedAttachment
{
    /// <summary>
    /// A null ContentBase64 or Reason is left out of the JSON entirely instead of being written as
    /// null.
    /// </summary>
    public string MediaRefId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long ByteSize { get; set; }

    /// <summary>Base64 of the original bytes; null when they were not shipped.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContentBase64 { get; set; }

    /// <summary>Structured reason the bytes were not shipped; null when ContentBase64 is set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}
