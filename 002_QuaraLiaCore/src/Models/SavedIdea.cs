/*
 * Saved note with title, body and project path; new ones start unread.
 */
namespace QuaraLia.Core.Models;

public class SavedIdea
{
    /// <summary>
    /// New ids are 32-character hex GUIDs without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Unread { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public string ProjectPath { get; set; } = "";
}
