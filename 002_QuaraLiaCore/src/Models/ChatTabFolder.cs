namespace QuaraLia.Core.Models;

/// <summary>A user-created folder tab that holds chat tabs, saved in settings.</summary>
public class ChatTabFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public int StripOrder { get; set; }
    public bool IsExpanded { get; set; } = true;
    public List<string> ChatTabIds { get; set; } = new();
}
