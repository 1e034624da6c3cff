namespace QuaraLia.Core.Models;

/// <summary>
/// A reference to an uploaded media file carried by a chat message: the media id, its file
/// name, and where it was stored on this machine (empty until resolved).
/// </summary>
public class MediaAttachmentRef
{
    public string MediaId { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool IsScreenshot { get; set; }
    public string LocalPath { get; set; } = "";
}
