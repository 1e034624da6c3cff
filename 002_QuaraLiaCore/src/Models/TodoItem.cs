/*
 * Models a to-do entry tied to a tab and chat and optionally a project, with its creator, a status
 * string and creation and completion times.
 */
using System;

namespace QuaraLia.Core.Models;

public class TodoItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public string CreatedBy { get; set; } = "user";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>"open" or "done"</summary>
    public string Status { get; set; } = "open";
    /// <summary>
    /// Kept apart from Status; nothing here keeps the two in step.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public string TabId { get; set; } = "";
    public string ChatId { get; set; } = "";
    public string? ProjectPath { get; set; }
}
