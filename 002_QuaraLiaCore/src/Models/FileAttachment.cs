namespace QuaraLia.Core.Models;

/// <summary>
/// A file attached to an outgoing chat message: a local path plus, for relayed media, the
/// media id it was resolved from.
/// </summary>
public class FileAttachment
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };

    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";

    /// <summary>The path before an image was re-encoded into a copy; null when untouched.</summary>
    public string? OriginalFilePath { get; set; }

    /// <summary>Set once the image has been prepared, so it is not re-encoded again.</summary>
    public bool ImagePrepared { get; set; }

    public bool IsScreenshot { get; set; }
    public string? MediaId { get; set; }
    public MediaSendStatus Status { get; set; }

    public bool IsImage => ImageExtensions.Contains(Path.GetExtension(FileName));
}
