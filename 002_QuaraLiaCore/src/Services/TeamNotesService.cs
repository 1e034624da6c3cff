using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Notes the team's roles leave for each other and for the user, kept per project: one JSON list
/// a project in the notes folder, written whole through a temp file and a Move (the idiom
/// <see cref="TeamNotesRetention"/> prunes by). Timestamps are UTC.
/// </summary>
public class TeamNotesService
{
    private static readonly string DefaultNotesDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "team-notes");

    private readonly string _notesDir;
    private readonly object _lock = new();

    public TeamNotesService(string? notesDirOverride = null)
    {
        _notesDir = notesDirOverride ?? DefaultNotesDir;
    }

    /// <summary>The project's notes, oldest first; empty when it has none or the file can't be read.</summary>
    public List<TeamNote> Load(string projectPath)
    {
        lock (_lock)
        {
            return LoadUnlocked(projectPath);
        }
    }

    public TeamNote AddNote(string projectPath, string sourceRole, string? featureId, string? featureTitle, string message)
    {
        var note = new TeamNote
        {
            Id = Guid.NewGuid().ToString("N"),
            Timestamp = DateTime.UtcNow,
            SourceRole = sourceRole,
            FeatureId = featureId,
            FeatureTitle = featureTitle,
            Message = message,
            IsRead = false,
        };
        lock (_lock)
        {
            var notes = LoadUnlocked(projectPath);
            notes.Add(note);
            Save(projectPath, notes);
        }
        return note;
    }

    public int GetUnreadCount(string projectPath) => Load(projectPath).Count(n => !n.IsRead);

    public void MarkAllRead(string projectPath)
    {
        lock (_lock)
        {
            var notes = LoadUnlocked(projectPath);
            if (notes.All(n => n.IsRead)) return;
            foreach (var n in notes) n.IsRead = true;
            Save(projectPath, notes);
        }
    }

    private List<TeamNote> LoadUnlocked(string projectPath)
    {
        var path = NotesPath(projectPath);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<TeamNote>>(File.ReadAllText(path), JsonDefaults.ReadOptions) ?? [];
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("TEAM_NOTES", $"Unreadable notes for '{projectPath}': {ex.Message}");
        }
        return [];
    }

    private void Save(string projectPath, List<TeamNote> notes)
    {
        Directory.CreateDirectory(_notesDir);
        var path = NotesPath(projectPath);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(notes, JsonDefaults.Options));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>One file a project, named by a hash of its full path (case-folded).</summary>
    private string NotesPath(string projectPath)
    {
        var key = Path.GetFullPath(projectPath).TrimEnd('/', '\\').ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        return Path.Combine(_notesDir, hash + ".json");
    }
}
