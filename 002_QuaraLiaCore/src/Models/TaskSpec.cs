/*
 * Models a task specification tied to a chat, with goal, use cases, acceptance criteria, several
 * free-text sections, status and a checklist whose texts and done flags live in two parallel
 * lists.
 */
namespace QuaraLia.Core.Models;

public record ChecklistItem(string Text, bool IsDone);

public class TaskSpec
{
    /// <summary>
    /// The default Id is the first 12 characters of a dash-free GUID string, so it is shorter than
    /// a full 32-character GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string ChatId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Goal { get; set; }
    public List<string> UseCases { get; set; } = [];
    public List<string> AcceptanceCriteria { get; set; } = [];
    public List<string> Checklist { get; set; } = [];
    public List<bool> ChecklistDone { get; set; } = [];

    /// <summary>
    /// Rebuilt on each read by pairing Checklist[i] with ChecklistDone[i]; missing flags count as
    /// not done, so 3 texts with [true] give done, open, open, and extra flags are ignored.
    /// </summary>
    public List<ChecklistItem> ChecklistItems =>
        Checklist.Select((text, i) => new ChecklistItem(text, i < ChecklistDone.Count && ChecklistDone[i])).ToList();
    public string? Contracts { get; set; }
    public string? Specifications { get; set; }
    public string? Prototype { get; set; }
    public string? Proposal { get; set; }
    public string? Plan { get; set; }
    public string? Notes { get; set; }
    public TaskStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}
