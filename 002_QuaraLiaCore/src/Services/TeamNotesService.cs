using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The team's notes to the user, one JSON list per project under the notes folder. Each
/// read-modify-write runs under one lock and is written atomically.
/// </summary>
public class TeamNotesService
{
    private readonly string _dir;
    private readonly Lock _lock = new();

    public TeamNotesService(string? dirOverride = null)
    {
        _dir = dirOverride ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "team-notes");
    }

    /// <summary>The notes folder (one <c>*.json</c> per project), as <see cref="TeamNotesRetention.PruneDirectory"/> reads it.</summary>
    public string NotesDirectory => _dir;

    private string FileFor(string projectPath)
    {
        var key = projectPath.NormalizePath().ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        return Path.Combine(_dir, hash + ".json");
    }

    private List<TeamNote> ReadLocked(string projectPath)
    {
        var file = FileFor(projectPath);
        if (!File.Exists(file)) return new List<TeamNote>();
        return JsonSerializer.Deserialize<List<TeamNote>>(File.ReadAllText(file), JsonDefaults.ReadOptions) ?? new List<TeamNote>();
    }

    private void WriteLocked(string projectPath, List<TeamNote> notes) =>
        FileHelper.AtomicWrite(FileFor(projectPath), JsonSerializer.Serialize(notes, JsonDefaults.Options));

    /// <summary>The project's notes, oldest first.</summary>
    public List<TeamNote> Load(string projectPath)
    {
        lock (_lock) return ReadLocked(projectPath).OrderBy(n => n.Timestamp).ToList();
    }

    public TeamNote AddNote(string projectPath, string sourceRole, string? featureId, string? featureTitle, string message)
    {
        var note = new TeamNote
        {
            SourceRole = sourceRole,
            FeatureId = featureId,
            FeatureTitle = featureTitle,
            Message = message,
        };
        lock (_lock)
        {
            var notes = ReadLocked(projectPath);
            notes.Add(note);
            WriteLocked(projectPath, notes);
        }
        return note;
    }

    public int GetUnreadCount(string projectPath)
    {
        lock (_lock) return ReadLocked(projectPath).Count(n => !n.IsRead);
    }

    public void MarkAllRead(string projectPath)
    {
        lock (_lock)
        {
            var notes = ReadLocked(projectPath);
            if (notes.All(n => n.IsRead)) return;
            foreach (var n in notes) n.IsRead = true;
            WriteLocked(projectPath, notes);
        }
    }
}
