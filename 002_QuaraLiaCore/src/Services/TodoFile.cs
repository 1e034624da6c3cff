using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>The on-disk envelope of one chat's todo list: its schema version and the items.</summary>
public class TodoFile
{
    public int SchemaVersion { get; set; }
    public List<TodoItem> Items { get; set; } = new();
}
